/*
 * Routes remote calls for one object through a session picked from the object's addresses, queues
 * calls while no session can take them, and matches replies to calls by id. OutGoing gives each
 * call an id from a shared counter and picks or builds a session. ConnSuccess and ConnectFail
 * later send the pending calls; on failure they move to the next address not yet marked failed,
 * and once none is left every pending call that expects a reply fails. Response and CheckTimeout
 * are static and work on one sending table shared by all proxies. addrsResultList_ is kept in step
 * with location_.addrs by index, which the indexed lookups rely on.
 */
using System;
using System.Collections.Generic;

namespace jalberio
{
	public class ObjectProxy
	{
		private Location location_ = new Location();
		
		/// <summary>
		/// Each flush swaps in a fresh list before looping, so calls queued again during the loop
		/// go to the new list instead of changing the one being walked.
		/// </summary>
		private List<Call> pendingList_ = new List<Call>();
		/// <summary>
		/// Keyed by call id; AddSendingCall uses Dictionary.Add, so a duplicate id throws
		/// ArgumentException.
		/// </summary>
		private static Dictionary<uint, Call> sendingList_ = new Dictionary<uint, Call>();

		private SessionImp session_;
		protected Callback<string, runtime_exception> _exception_callback;
		private int proxyType_;
		/// <summary>
		/// Shared by every proxy; in the default unchecked context it wraps to 0 after
		/// uint.MaxValue.
		/// </summary>
		private static uint seq_ = 0;				/* 调用序号 */
		/// <summary>
		/// Entry i belongs to location_.addrs[i]; ConFail marks an address as already tried in the
		/// current round of failover.
		/// </summary>
		private List<AddrTemp> addrsResultList_ = new List<AddrTemp>();	/* 存放对象服务器IP数组以及对应的Session的数组 */
		/// <summary>
		/// Set only while Response dispatches a reply, then reset to 0 and null.
		/// </summary>
		private static int session_thread_id_ = 0;
		private static NetConnection conn_ = null;

		private class AddrTemp
		{
			public SessionImp session;
			public bool ConFail = false;
		}

		/// <summary>
		/// addrsResultList_ stays empty until SetAddrs fills it.
		/// </summary>
		public ObjectProxy(string interface_name, long id)
		{
			location_.identity = id;
			location_.interface_name = interface_name;
		}

		/// <summary>
		/// The base returns an empty string; an override supplies the name used in call debug info
		/// and in GetLocation.
		/// </summary>
		public virtual string InterfaceName()
		{
			return "";
		}

		public long identity()
		{
			return location_.identity;
		}

		public int GetProxyType()
		{
			return proxyType_;
		}

		public void SetProxyType(int type)
		{
			proxyType_ = type;
		}

		public static void SetCurrentSessionId(int tid)
		{
			session_thread_id_ = tid;
		}

		public static int GetCurrentSessionId()
		{
			return session_thread_id_;
		}

		public static void SetCurrentConn(NetConnection conn)
		{
			conn_ = conn;
		}

		public static NetConnection GetCurrentConn()
		{
			return conn_;
		}

		public Session GetSession()
		{
			return session_;
		}

		public void SetUseRouter()
		{
			proxyType_ = ProxyType.PROXY_ROUTED;
		}

		public void SetExceptionCallback(Callback<string, runtime_exception> callback)
		{
			_exception_callback = callback;
		}

		/// <summary>
		/// An established session on any address wins first. Otherwise the lowest address not
		/// marked failed is used. For example, with three addresses of which 0 and 1 are marked,
		/// index 2 is chosen.
		/// </summary>
		public void ConnectFail()
		{
			SessionImp s = GetWorkingSession();
			if(s != null)
			{
				session_ = s;
				var pending_list = pendingList_;
				pendingList_ = new List<Call>();
				foreach(var f in pending_list)
				{
					session_.OutGoing(f, this);
				}
				return;
			}

			Addr addr = new Addr();
			int index = SelectNextWorkingAddr(addr);
			if(index == -1)
			{
				var pending_list = pendingList_;
				pendingList_ = new List<Call>();		
				// Oneway calls are dropped without notice; only calls that expect a reply get the
				// exception.
				ExceptionConnectionRefuse ex = new ExceptionConnectionRefuse();
				foreach(var call in pending_list)
				{
					if(!call.Oneway())
					{
						call.Exception(ex);
					}
				}

				// Clears every failure mark and router index so the next round starts again from
				// address 0.
				foreach(AddrTemp addrTemp in addrsResultList_)
				{
					if(addrTemp.session != null)
						addrTemp.session.SetCurRouteAddrIndex(0);
					addrTemp.ConFail = false;
				}

				return;
			}	
			
			session_ = addrsResultList_[index].session;
			if(session_ == null)
			{
				session_ = new SessionImp(proxyType_ == ProxyType.PROXY_ROUTED ? SessionEndpointType.SEPT_outgoingRoute : SessionEndpointType.SEPT_outgoing, location_.addrs[index]);
				SetSession(session_);
			}

			var list = pendingList_;
			pendingList_ = new List<Call>();
			foreach(var f in list)
			{
				session_.OutGoing(f, this);
			}
			
			// A routed proxy marks the address failed only once its session has tried every router
			// address; until then the same entry is retried.
			if(proxyType_ == ProxyType.PROXY_ROUTED)
			{
				if(session_.TriedAllRouterAddrs())
					addrsResultList_[index].ConFail = true;
			}
			else
				addrsResultList_[index].ConFail = true;
		}

		/// <summary>
		/// Clearing all failure marks here means a later failure round starts again from the first
		/// address.
		/// </summary>
		public void	ConnSuccess(Session s)
		{
			SetSession(s);
			var list = pendingList_;
			pendingList_ = new List<Call>();
			foreach(var call in list)
			{
				session_.OutGoing(call, this);
			}

			for(int i=0; i < addrsResultList_.Count; ++i)
			{
				addrsResultList_[i].ConFail = false;
			}
		}

		public void OutGoing(Method method, Call call)
		{
			call.SetDebugInfo(InterfaceName(), method.Name());

			// The id is taken before the reachability check, so a call that throws still uses up a
			// number.
			uint id = seq_++;
			call.Id(id);
			if(session_ == null && addrsResultList_.Count == 0 && location_.addrs.Count == 0 && proxyType_ != ProxyType.PROXY_ROUTED)
			{
				LogSystem<SystemLog>.Error(identity().ToString() + " fixed outgoing!");
				throw new ExceptionDestUnreachable();
			}
			bool newSession = false;

			// With addresses known, a new session is chosen unless the current one is still being
			// built; an idle existing session also triggers selection again.
			if(location_.addrs.Count != 0)
			{
				if(session_ == null)
				{
					/* No session is found, try to find a session from sets */
					newSession = true;

				}
				else if(session_.IsBuildingSession())
				{
					newSession = false;
				}
				else
				{
					/* force reconnect */
					newSession = true;
				}
			}

			if(newSession == true)
			{
				if(location_.addrs.Count != 0)
				{
					// Next() is non-negative, so the modulo gives 0 to Count-1, e.g. 7 % 3 = 1.
					// This needs addrsResultList_ to be as long as location_.addrs.
					int index = new global::System.Random().Next() % location_.addrs.Count;
					if(addrsResultList_[index].session == null)
					{
						// An outgoing session the session manager already holds for this address
						// string is used before a new one is created.
						session_ = System.Instance.GetSessionManager().GetOutgoingSession(location_.addrs[index].ToString());
						if(session_ == null)
						{
							session_ = new SessionImp(proxyType_ == ProxyType.PROXY_ROUTED ? SessionEndpointType.SEPT_outgoingRoute : SessionEndpointType.SEPT_outgoing, location_.addrs[index]);
						}
						SetSession(session_);

						if(proxyType_ == ProxyType.PROXY_ROUTED)
						{
							if(session_.TriedAllRouterAddrs())
								addrsResultList_[index].ConFail = true;
						}
						else
							addrsResultList_[index].ConFail = true;
					}
					else // 外面判断了没有正在建链,故 addresults不到s肯定是断线了 或者 addresults不为空 =》 需要找回ip一样的上次断线的s
					{
						// If the stored session for this address is not established, it is
						// replaced by the manager's session for the same address when there is
						// one.
						session_ = addrsResultList_[index].session;
						if(!session_.IsEstablished())
						{
							Session s = System.Instance.GetSessionManager().GetOutgoingSession(location_.addrs[index].ToString());
							if(s != null)
								SetSession(s);
						}
					}
				}
			}
			else if(session_ == null && proxyType_ == ProxyType.PROXY_ROUTED && location_.addrs.Count == 0)
			{
				// A routed proxy with no addresses sends through a session built on a default
				// Addr.
				session_ = new SessionImp(SessionEndpointType.SEPT_outgoingRoute, new Addr());
			}
			session_.OutGoing(call, this);
		}

		/// <summary>
		/// The static current connection and session id are set before dispatch so callbacks can
		/// read them, and they are cleared afterwards. A reply with an unknown call id is only
		/// logged.
		/// </summary>
		public static void Response(Response res)
		{
			Call call;
			if(sendingList_.TryGetValue(res.header.call_id, out call))
			{
				try
				{
					// The stream is read only on the error paths; a successful reply passes the
					// raw buffer to Incoming.
					NetInStream ins = new NetInStream(res.buff);
					int result = res.header.result;
					ObjectProxy.SetCurrentConn(res.conn);
					ObjectProxy.SetCurrentSessionId(res.header.GetSession());
					System.Instance.SetCurrentRemoteAddr(res.session.GetRemoteAddr());

					if (result == (int)Call.ResponseCode.RESPONSE_OK)
					{
						LogSystem<NetLog>.Debug("recv response {0}",call._method_name );
						call.Incoming(res.buff);
					}
					else if (result == (int)Call.ResponseCode.RESPONSE_ERROR)
					{
						try
						{
							UInt64 typeId;
							// The error payload is a UInt64 type id followed by a protobuf body,
							// which the factory turns into an exception object.
							ins.Read(out typeId);
							object exception = ProtobufFactory.Instance.CreateProtobuf(typeId);
							Serializer.Load(ins, Serializer.DataType.DataType_ProtoBuffer, exception.GetType(), ref exception);
							LogSystem<SystemLog>.Error("system exception caught!" + exception.GetType().Name + ":" + Serializer.ToJson(exception.GetType(), exception));
							call.Exception((runtime_exception)exception);
						}
						catch (runtime_exception e)
						{
							call.Exception(new InternerErrorException());
							LogSystem<SystemLog>.Error("read exception failed! " + e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e));
						}
					}
					else if (result == (int)Call.ResponseCode.RESPONSE_EXCEPTION)
					{
						try
						{
							UInt64 typeId;
							ins.Read(out typeId);
							object exception = ProtobufFactory.Instance.CreateProtobuf(typeId);
							Serializer.Load(ins, Serializer.DataType.DataType_ProtoBuffer, exception.GetType(), ref exception);
							call.Exception((runtime_exception)exception);
						}
						catch (runtime_exception e)
						{
							call.Exception(new InternerErrorException());
							LogSystem<SystemLog>.Error("read exception failed! " + e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e));
						}
					}
					else
					{
						call.Exception(new InternerErrorException());
						LogSystem<SystemLog>.Error("unknown response result!");
					}

				} 
				catch(runtime_exception e2) {
					LogSystem<SystemLog>.Error("handle response failed! " + e2.GetType().Name + ":" + Serializer.ToJson(e2.GetType(), e2));
				}
				catch(Exception e1)
				{
					LogSystem<SystemLog>.Error("handle response failed! {0}", e1);
				}
				// The catches above absorb errors, so the call is always removed and the context
				// reset; the remote address set earlier is not reset.
				sendingList_.Remove(res.header.call_id);
				ObjectProxy.SetCurrentConn(null);
				ObjectProxy.SetCurrentSessionId(0);
			}
			else
			{
				LogSystem<SystemLog>.Error("can't find call.id: {0}", res.header.call_id);
			}
		}

		/// <summary>
		/// Indirect and routed proxies report only identity and interface name; other types return
		/// the live location_ instance itself.
		/// </summary>
		public Location GetLocation()
		{
			if(proxyType_ == ProxyType.PROXY_INDIRECT || proxyType_ == ProxyType.PROXY_ROUTED)
			{
				return new Location(identity(), InterfaceName());
			}
			else
				return location_;
		}
		
		/// <summary>
		/// Expired calls are collected first and removed afterwards, because changing a Dictionary
		/// while it is being enumerated throws.
		/// </summary>
		public static void CheckTimeout()
		{
			long now = DateTime.Now.Ticks;

			List<Call> list = new List<Call>();
			foreach(var temp in sendingList_)
			{
				if(temp.Value.CheckTimeout(now))
				{
					list.Add(temp.Value);
				}
			}

			foreach(Call call in list)
			{
				sendingList_.Remove(call.Id());
				try
				{
					call.Timeout();
				}
				catch (runtime_exception e)
				{
					LogSystem<SystemLog>.Error("timeout exception is not handled! " + e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e));
				}
				catch (Exception e)
				{
					LogSystem<SystemLog>.Error("timeout exception is not handled! {0}", e.ToString());
				}
			}
		}

		/// <summary>
		/// The call goes through the normal OutGoing path, then WaitTimeout gets the method's
		/// timeout value; errors go to exception_callback through onException.
		/// </summary>
		public void Ping(Callback callback, Callback<runtime_exception> exception_callback)
		{
			pingCall call = new pingCall();
			call.onException = exception_callback;
			call.onSuccess = callback;

			Method method = new Method("ping", 0, false, 10000);
			OutGoing(method, call);
			call.WaitTimeout(method.Timeout());
		}

		public class pingCall : AsyncCall
		{
			public Callback onSuccess;
			
			public override void NotifyReady()
			{
				if(onSuccess != null)
					onSuccess();
			}
		}

		public class ProxyType
		{
			/// <summary>
			/// Static fields rather than consts; they are compared against proxyType_.
			/// </summary>
			public static int PROXY_DIRECT = 0;
			public static int PROXY_INDIRECT = 1;
			public static int PROXY_FIXED = 2;
			public static int PROXY_ROUTED = 3;
		}

		/// <summary>
		/// The session is stored in the first slot whose address equals its connection address; if
		/// none matches, only session_ changes.
		/// </summary>
		public void SetSession(Session session)
		{
			session_ = (SessionImp)session;
			for(int i=0; i < location_.addrs.Count; ++i)
			{
				if(location_.addrs[i].Equals(session_.GetConnAddr()))
				{
					if(addrsResultList_[i].session != session)
						addrsResultList_[i].session = session_;
					break;
				}
			}
		}

		public void SetAddrs(List<Addr> addrs)
		{
			// 针对影子对象传入的情况
			if(location_.addrs.Count == 0 && proxyType_ == ProxyType.PROXY_ROUTED && !session_.GetConnAddr().IsValid())
			{
				session_.SetConnAddr(new Addr(session_.GetRemoteAddr()));
			}

			location_.addrs = addrs;
			AdjustAddrsResultSize();
		}

		public delegate void ConnectionClosedDelegate(ObjectProxy proxy, object data);

		/// <summary>
		/// One entry is rebuilt per address, keeping the session and failure mark wherever the old
		/// session's address is still listed. For example, old [A,B] and new [B,C] gives entry 0
		/// B's session and leaves entry 1 empty.
		/// </summary>
		private void AdjustAddrsResultSize()
		{
			List<AddrTemp> temp = new List<AddrTemp>();
			for(int i=0; i < location_.addrs.Count; ++i)
				temp.Add(new AddrTemp());
			
			foreach(AddrTemp aa in addrsResultList_)
			{
				for(int i=0; i < location_.addrs.Count; ++i)
				{
					if(aa.session!=null && aa.session.GetConnAddr().Equals(location_.addrs[i]))
					{
						temp[i].session = aa.session;
						temp[i].ConFail = aa.ConFail;
						break;
					}
				}
			}
			addrsResultList_ = temp;
		}

		private SessionImp GetWorkingSession()
		{
			foreach(AddrTemp aa in addrsResultList_)
			{
				if(aa.session != null && aa.session.IsEstablished())
				{
					return aa.session;
				}
			}
			
			// With no established session, a routed proxy keeps its current session while router
			// addresses remain untried.
			if(proxyType_ == ProxyType.PROXY_ROUTED && !session_.TriedAllRouterAddrs())
			{
				return session_;
			}
			return null;
		}

		/// <summary>
		/// Copies the chosen ip and port into the caller's Addr and returns the lowest unmarked
		/// index, or -1 when every address is marked.
		/// </summary>
		private int SelectNextWorkingAddr(Addr retAddr)
		{
			for(int i=0; i < location_.addrs.Count; ++i)
			{
				if(!addrsResultList_[i].ConFail)
				{
					Addr addr = location_.addrs[i];
					retAddr.ip = addr.ip;
					retAddr.port = addr.port;
					return i;
				}
			}

			return -1;
		}

		public void AddPendingCall(Call call)
		{
			pendingList_.Add(call);
		}

		public void AddSendingCall(Call call)
		{
			sendingList_.Add(call.Id(), call);
		}
	}
}
