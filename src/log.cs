/*
 * Two log channels that differ only in the sender type passed to OnOutput.
 */
namespace jalberio
{
	public class NetLog : LogSystem<NetLog>{ }
	public class SystemLog : LogSystem<SystemLog> { }
}
