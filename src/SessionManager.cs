/*
 * Indexes sessions for lookup, per-connection teardown, periodic updates and shutdown. Incoming
 * sessions are keyed by id alone. Outgoing ones are keyed by remote address and by address#id, so
 * the plain address finds the most recently added session to that address. The bulk operations act
 * on a deduplicated copy of all sessions.
 */
using System.Collections.Generic;

namespace jalberio
{
		public class SessionManager
		{
				// 外出会话按远端地址查找，也按"地址#会话id"查找
				Dictionary<string,SessionImp>		outgoing_ = new Dictionary<string, SessionImp>();

				Dictionary<int,SessionImp>			incoming_ = new Dictionary<int, SessionImp>();

				static string Key(string addr, int session_id)
				{
						return addr + "#" + session_id;
				}

				List<SessionImp> Sessions()
				{
						// Each outgoing session sits under two keys. The set counts it once, and
						// the returned copy lets callers change the dictionaries while looping.
						HashSet<SessionImp> all = new HashSet<SessionImp>(outgoing_.Values);
						all.UnionWith(incoming_.Values);
						return new List<SessionImp>(all);
				}

				List<SessionImp> SessionsOf(INetConnection conn)
				{
						return Sessions().FindAll(session => session.GetConnection() == conn);
				}

				public void AddSession(SessionImp session)
				{
						if(session.GetEndpointType() == SessionEndpointType.SEPT_incoming)
						{
								// A repeated id overwrites the older incoming session.
								incoming_[session.GetSessionId()] = session;
								return;
						}
						// A later session to the same address replaces the plain-address entry,
						// while the earlier one stays reachable by address#id, for example "A#7".
						outgoing_[session.GetRemoteAddr()] = session;
						outgoing_[Key(session.GetRemoteAddr(), session.GetSessionId())] = session;
				}

				public SessionImp GetOutgoingSession(string addr)
				{
						SessionImp session = null;
						outgoing_.TryGetValue(addr, out session);
						return session;
				}

				public SessionImp GetOutgoingSession(string addr, int session_id)
				{
						return GetOutgoingSession(Key(addr, session_id));
				}

				public SessionImp GetIncomingSession(int session_id)
				{
						SessionImp session = null;
						incoming_.TryGetValue(session_id, out session);
						return session;
				}

				public SessionImp RemoveOutgoingSession(string addr, int session_id)
				{
						SessionImp session = GetOutgoingSession(addr, session_id);
						if(session != null)
						{
								outgoing_.Remove(Key(addr, session_id));
								// The plain-address entry is dropped only if it still points to
								// this session, so a newer session to that address keeps it.
								if(GetOutgoingSession(addr) == session)
								{
										outgoing_.Remove(addr);
								}
						}
						return session;
				}

				public void RemoveIncomingSession(int session_id)
				{
						incoming_.Remove(session_id);
				}

				public void InvokeSessionDestroy(NetConnection conn, bool connectionClosed)
				{
						foreach(SessionImp session in SessionsOf(conn))
						{
								session.InvokeDestroy(connectionClosed);
						}
				}

				public void UnbindConnection(INetConnection conn)
				{
						foreach(SessionImp session in SessionsOf(conn))
						{
								session.SetConnection(null);
						}
				}

				public void Update(long now)
				{
						foreach(SessionImp session in Sessions())
						{
								session.Update(now);
						}
				}

				public void Stop()
				{
						foreach(SessionImp session in Sessions())
						{
								session.Close();
						}
				}
		} // endof class SessionManager
} // endof namespace
