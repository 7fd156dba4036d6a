/*
 * Base for server-side objects. It keeps an id, binds itself to the system endport when reg is
 * true, and by default rejects every method id with ExceptionOperationNotExist.
 */
namespace jalberio
{
		public class Servlet : Agent
		{
				long		id_;

				public Servlet(bool reg, long id)
				{
						id_ = id;
						if(reg)
						{
								System.Instance.GetEndport().Bind(this);
						}
				}

				public long Id()
				{
						return id_;
				}

				public virtual string InterfaceName()
				{
						return "";
				}

				public virtual void Process(NetInStream ins, NetOutStream os, ushort method_id, byte service_type)
				{
						throw new ExceptionOperationNotExist(InterfaceName(), method_id);
				}
		} // endof class Servlet
} // endof namespace
