/*
 * Groups a session, a connection and an endport as public fields, with no behavior of its own.
 */
namespace jalberio
{
		public class Agent
		{
				public Session session_;
				public INetConnection conn_;
				public Endport		endport_;
		}
}
