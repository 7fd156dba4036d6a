/*
 * Creates outgoing connections and tracks them, so Stop can close every tracked one and then
 * forget them all. A connection is listed before Connect is called. RemoveConnnection drops one
 * from the list without closing it.
 */
using System.Collections.Generic;

namespace jalberio
{
		public class NetworkSystem
		{
				IOService					service_;

				Endport						endport_;

				List<INetConnection>		conns_ = new List<INetConnection>();

				public NetworkSystem(IOService service, Endport endport)
				{
						service_ = service;
						endport_ = endport;
				}

				public NetConnection InitConnection(Addr addr, int timeout)
				{
						NetConnection conn = new NetConnection(service_, endport_);
						conn.remoteAddr = addr.ToString();
						conns_.Add(conn);
						conn.Connect(addr.ip, addr.port, timeout);
						return conn;
				}

				public void RemoveConnnection(INetConnection conn)
				{
						conns_.Remove(conn);
				}

				public void Stop()
				{
						foreach(INetConnection conn in conns_)
						{
								conn.Close();
						}
						conns_.Clear();
				}
		} // endof class NetworkSystem
} // endof namespace
