/*
 * Manages one RPC session over a network connection: outgoing sessions send periodic heartbeats
 * and open their connection on demand, while incoming sessions are closed when heartbeats stop
 * arriving. OutGoing decides for each call whether to send it now or park it on its proxy,
 * recording the proxy in a static per-connection cache and sending a create or rebuild tunnel
 * request when needed. ConnectEstablished later walks that cache and drives SessionEstablished for
 * each parked proxy, while ConnectFailed and CheckTimeout tear sessions down and notify proxies. A
 * static map from object id to session records which sessions are awaiting a tunnel reply.
 */
using System.Collections.Generic;

namespace jalberio {
	using SessionImp_KeyValuePair = global::System.Collections.Generic.KeyValuePair<long, global::System.Collections.Generic.List<ObjectProxy>>;
	
    public class SessionImp:Session{
	/// <summary>
	/// Milliseconds between heartbeats sent by outgoing sessions; CHECK_HEART_TIME below is the
	/// silence after which an incoming session is closed.
	/// </summary>
	public static int SEND_HEART_TIME=30000;
	public static int CHECK_HEART_TIME=60000;
	/// <summary>
	/// Shared by all sessions: for each connection, the time its first call was cached and the
	/// proxies with calls pending on it. CheckTimeout measures from that first time, so later calls
	/// do not extend the timeout.
	/// </summary>
	private static Dictionary<INetConnection, SessionImp_KeyValuePair> _conn_cache=new Dictionary<INetConnection, SessionImp_KeyValuePair>();
	private static int CONNECT_TIME_OUT=5000;
	protected  SessionServlet _session_servlet;
	
	protected NetConnection _conn;
	private static int SEND_CACHE_TIME_OUT=10000;
	/// <summary>
	/// Maps a proxy identity to the session that sent a create or rebuild request for it;
	/// Dictionary.Add throws if the same identity is added again before it is removed.
	/// </summary>
	private static Dictionary<long,SessionImp> _waiting_build_session=new Dictionary<long, SessionImp>();
	protected SessionEndpointType _session_endpoint_type;
	/// <summary>
	/// Starts at zero, so the first Update of an outgoing session sends a heartbeat at once when
	/// the clock is past SEND_HEART_TIME.
	/// </summary>
	private long _last_sendheart_time=0;
	private long _last_checkheart_time;
	/// <summary>
	/// The ushort counters wrap from 65535 back to 0; the GetNext methods pre-increment, so the
	/// first value handed out after ResetSeq is 1.
	/// </summary>
	protected ushort _incoming_seq=0;
	protected ushort _outgoing_seq=0;
	private string _remote_addr="";
	private Addr _conn_addr=new Addr();
	private int _sessionid;
	private bool _establishing=false;
	private bool _rebuilding=false;
	private string _remote_host_name="";
	private bool _destroy_on_closed=true;
	private bool _trustable;
	private bool _established=false;
	private string _accesstoken="";
	private int _cur_route_addr_index=0;
	/// <summary>
	/// Builds a session that already has its connection and id, so it starts established; the
	/// heartbeat check counts from creation.
	/// </summary>
	public SessionImp(SessionEndpointType type,NetConnection conn,int session_id,string accesstoken)
	{
		_session_endpoint_type=type;
		_conn=conn;
		_sessionid=session_id;
		_accesstoken=accesstoken;
		_established=true;
		_last_checkheart_time=TimeUtility.currentTimeMillis;
	}
	
	/// <summary>
	/// Builds a session that only knows where to connect; OutGoing opens the connection and obtains
	/// a session id on first use.
	/// </summary>
	public SessionImp(SessionEndpointType type,Addr conn_addr)
	{
		_session_endpoint_type=type;
		_conn_addr=conn_addr;
		_established=false;
		_last_checkheart_time=TimeUtility.currentTimeMillis;
	}
	
	
	public SessionEndpointType GetEndpointType()
	{
		return _session_endpoint_type;
	}

	public bool IsTrustable()
	{
		return _trustable;
	}
	
	public void SetTrustable(bool trustable)
	{
		_trustable=trustable;
	}

	public string GetRemoteAddr()
	{
		return _remote_addr;
	}
	
	public void SetRemoteAddr(string addr)
	{
		_remote_addr=addr;
	}
	
	public Addr GetConnAddr()
	{
		return _conn_addr;
	}
	
	public void SetConnAddr(Addr addr)
	{
		_conn_addr=addr;
	}
	

	public  NetConnection GetConnection()
	{
		return _conn;
	}
	
	public  void SetConnection(NetConnection conn)
	{
		_conn=conn;
	}
	
	public  bool IsEstablished()
	{
		return _established;
	}
	
	public  void SetEstablished(bool b)
	{
		_established=b;
	}
	
	public  void SetSessionServlet(SessionServlet servlet)
	{
		_session_servlet=servlet;
	}
	
	public ushort GetNextIncomingSeq()
	{
		return ++_incoming_seq;
	}
	
	public ushort GetNextOutgoingSeq()
	{
		return ++_outgoing_seq;
	}
	
	public void OnHeartbeat()
	{
		_last_checkheart_time=TimeUtility.currentTimeMillis;
	}
	
	/// <summary>
	/// Called with the current time in milliseconds. Example: with SEND_HEART_TIME 30000 and the
	/// last send at 10000, a call at 40001 sends a heartbeat and stores 40001; a call at 40000 does
	/// not, because the comparison is strict.
	/// </summary>
	public void Update(long nowt)
	{
		if(_session_endpoint_type==SessionEndpointType.SEPT_outgoing||
			_session_endpoint_type==SessionEndpointType.SEPT_outgoingRoute)
		{
			if(nowt-_last_sendheart_time>SEND_HEART_TIME)
			{
				_last_sendheart_time=nowt;
				SendHeartbeat();	
			}
		}else if(_session_endpoint_type==SessionEndpointType.SEPT_incoming||
				 _session_endpoint_type==SessionEndpointType.SEPT_incomingRoute
				   )
			
		{
			// Incoming sessions depend on OnHeartbeat refreshing the check time; after 60000 ms
			// without one, Close sends a close-tunnel packet if a connection exists and destroys
			// the session.
			if(nowt-_last_checkheart_time>CHECK_HEART_TIME)
			{
				LogSystem<NetLog>.Error("session 超时，断开连接！session_id="+_sessionid+",remote_addr="+_remote_addr+",remote_host="+_remote_host_name);
				Close();
			}
		}
	}
	/// <summary>
	/// Resets handshake state and unregisters this session. A full teardown happens when the
	/// session destroys on close, or when the destroy was not caused by the connection closing.
	/// Otherwise the session keeps its id and servlet and only drops the connection.
	/// </summary>
	public void InvokeDestroy(bool connectionClosed)
	{
		// Captured before clearing, because the servlet is destroyed only if the session had been
		// established.
		bool established=_established;
		_established=false;
		ResetSeq();
		_establishing=false;
		_rebuilding=false;
		// Iterates a copy so entries can be removed from the shared map during the loop.
		foreach(var waiting in new Dictionary<long,SessionImp>(_waiting_build_session))
			if(waiting.Value==this) _waiting_build_session.Remove(waiting.Key);
		if(_destroy_on_closed||(!connectionClosed))
		{
			if(_session_endpoint_type==SessionEndpointType.SEPT_incoming)
			{
                System.Instance.GetSessionManager().RemoveIncomingSession(_sessionid);	
			}else if(_session_endpoint_type==SessionEndpointType.SEPT_outgoing||
			    _session_endpoint_type==SessionEndpointType.SEPT_outgoingRoute)
			{
				if(_conn!=null)
				{
					if(_sessionid!=0)
					{
						System.Instance.GetSessionManager().RemoveOutgoingSession(GetRemoteAddr(),_sessionid);
					}
				}
				else
				{
                    LogSystem<NetLog>.Error("Session InvokeDestroy conn is null!");
				}
			}

			
			if(_conn!=null&&_sessionid!=0)
			{
				_conn.RemoveSession(_sessionid);
			}
			_remote_addr="";
			_conn=null;
			_sessionid=0;
			if(_session_servlet!=null)
			{
				if(established)
				{
					_session_servlet.SetSession(null);
					_session_servlet.Destroy();
				}
				_session_servlet=null;
			}
		}else if(connectionClosed)
		{
			if(_conn!=null)
			{
				_conn.RemoveSession(_sessionid);
			}
			// The session id is kept here, so a later OutGoing on a new connection sends a rebuild
			// request that carries it.
			_conn=null;
			if(_session_servlet!=null)
			{
				_session_servlet.OnClosed();
			}
		}
	}
	
	/// <summary>
	/// Builds the request header from the call and the proxy identity and hands it straight to the
	/// connection; _conn must be non-null here.
	/// </summary>
	public void Send(Call call,ObjectProxy proxy)
	{
		LogSystem<NetLog>.Debug("send {0}",call._method_name);
		Request request=new Request();

		if(call.Oneway())
		{
            request.header.SetFlag(RequestHeader.Flag.FLAG_ONEWAY);
		}

		request.header.obj_id=proxy.identity();
		request.header.method_id=call.MethodId();
		request.header.call_id=call.Id();
		request.header.SetSession(GetSessionId());
		request.header.service_type=call._service_type;
		request.session=this;
		call.Outgoing(request.buff);
		_conn.Send(request);
	}
	
	
	public static void OnConnectted(INetConnection c)
	{
		LogSystem<NetLog>.Info("raw connect success!");
	}
	
	
	
	public void OnConnectFail(INetConnection c, global::System.Net.Sockets.SocketError err)
	{
		LogSystem<NetLog>.Info("connect failed!"+c.GetRemoteAddr()+"{0}"+err);
		ConnectFailed(c);
	}
	

	/// <summary>
	/// Entry point for sending a call. With no connection it opens one, cycling through router
	/// addresses for routed sessions; calls are cached until both the connection and the session id
	/// are ready.
	/// </summary>
	public void OutGoing(Call call, ObjectProxy proxy)//发送交由连接管理
	{
		bool bRebuildConn=(_conn==null);
		if(_conn==null)
		{
			Addr addr=_conn_addr;
			if(_session_endpoint_type==SessionEndpointType.SEPT_outgoingRoute)
			{
				List<Addr> addrs=System.Instance.GetRouterAddrs();
				// Example: with three router addresses, indexes 0, 1 and 2 are tried on successive
				// reconnects; at index 3 the index resets to 0 and the call fails with a
				// connection-refused exception.
				if(_cur_route_addr_index>=addrs.Count)
				{
					_cur_route_addr_index=0;//循环
					call.Exception(new ExceptionConnectionRefuse("connect failed!"));
					return;
				}
				addr=addrs[_cur_route_addr_index++];
			}
			LogSystem<NetLog>.Debug("init connection {0}",addr.ToString());
			// A freshly initialised connection is normally not established yet, so the call
			// usually falls through to the cache branch below.
			_conn=System.Instance.GetNetworkSubsystem().InitConnection(addr,CONNECT_TIME_OUT);
			_conn.onConnectted=OnConnectted;
			_conn.onConnectFail=OnConnectFail;//错误委托
		}	
	
		if(_conn.IsEstablished())
		{
			int session_id=GetSessionId();//当前sessionid	
			// Loopback connections skip the tunnel handshake and send even with session id 0.
			if(session_id==0&& (_conn.GetConnectionType () != ConnectionType.CT_loopback))
			{
				// Only the first call sends a create request; later calls made while _establishing
				// is true are just cached.
				if(!_establishing)
				{
					_establishing=true;
					_waiting_build_session.Add(proxy.identity(),this);//添加新建session
					SendSessionReq(proxy);//发送建立会话的消息给router
					LogSystem<NetLog>.Info("build session! addr="+_conn.GetRemoteAddr());
				}else
				{
					LogSystem<NetLog>.Info("waiting build session! addr="+_conn.GetRemoteAddr());
				}
				CacheSend(_conn, call, proxy);//存到缓冲区，建立好后再发送
			}
			else
			{
				// A known session id on a freshly opened connection means the earlier connection
				// was lost, so the tunnel is rebuilt with the existing id and token.
				if(bRebuildConn)
				{
					_waiting_build_session.Add(proxy.identity(),this);//添加新建session
					SendRebuildSession(proxy);
					_rebuilding=true;
					CacheSend(_conn, call, proxy);//存到缓冲区，建立好后再发送
					LogSystem<NetLog>.Info("rebuild session! addr="+_conn.GetRemoteAddr());
				}else if(_rebuilding)
				{
					CacheSend(_conn, call, proxy);//存到缓冲区，建立好后再发送
					LogSystem<NetLog>.Info("waiting rebuild session! addr="+_conn.GetRemoteAddr());
				}else
				{
					// One-way calls expect no reply, so only two-way calls are tracked on the
					// proxy.
					if(!call.Oneway())
					{
						proxy.AddSendingCall(call);
					}
					Send(call,proxy);//发送消息
				}
			}
		}else
		{
			CacheSend(_conn, call, proxy);
		}
	}
	
	/// <summary>
	/// Records each proxy once per connection and parks the call on the proxy; the timestamp is set
	/// only when the connection's entry is first created.
	/// </summary>
	private void CacheSend(INetConnection conn,Call call,ObjectProxy proxy)
	{
		if(!_conn_cache.ContainsKey(conn))
		{
            _conn_cache[conn] = new SessionImp_KeyValuePair(TimeUtility.currentTimeMillis, new List<ObjectProxy>());
		}
		
		List<ObjectProxy> list=_conn_cache[conn].Value;
		if(!list.Contains(proxy))
			list.Add(proxy);
		
		proxy.AddPendingCall(call);
	}

	
	
	
	/// <summary>
	/// For each proxy cached on the connection, routed proxies matching objId receive the new route
	/// addresses. Then the given session, or the proxy's own session when s is null, continues the
	/// handshake. The list is copied because SessionEstablished removes proxies from it.
	/// </summary>
	public static void ConnectEstablished(INetConnection conn, long objId, SessionImp s, bool virSessionEstablished, List<Addr> addrs)
	{
		SessionImp_KeyValuePair proxys;//取出conn下缓存绑定的代理
        if (_conn_cache.TryGetValue(conn, out proxys))
		{
			
			foreach(var proxy in new List<ObjectProxy>(proxys.Value))//重新复制一个 proxy表
			{
				if (objId == proxy.identity() && proxy.GetProxyType() == ObjectProxy.ProxyType.PROXY_ROUTED)
				{
					if (addrs != null && addrs.Count != 0)//路由
					{
						proxy.SetAddrs(addrs);
					}
				}
				SessionImp session;
				if (s == null)
				{
					session = (SessionImp)(proxy.GetSession());
				}
				else
				{
					session = s;
				}
				session.SessionEstablished(virSessionEstablished, objId, proxy);
			}
		}
	}
	
	/// <summary>
	/// Destroys the sessions bound to the connection, unregisters it, fails each proxy parked on
	/// it, and then drops its cache entry.
	/// </summary>
	public static void ConnectFailed(INetConnection conn)
	{
		
		System.Instance.GetSessionManager().InvokeSessionDestroy((NetConnection)conn,true);
		System.Instance.GetSessionManager().UnbindConnection(conn);
		System.Instance.GetNetworkSubsystem().RemoveConnnection(conn);

		SessionImp_KeyValuePair proxys;
		if (_conn_cache.TryGetValue(conn, out proxys))
		{
			foreach(var proxy in new List<ObjectProxy>(proxys.Value))
			{
				_waiting_build_session.Remove(proxy.identity());
				// Only a session still bound to this connection is destroyed; a proxy whose
				// session uses another connection keeps that session.
				if (proxy.GetSession() != null&&proxy.GetSession().GetConnection() == conn)
				{
					((SessionImp)(proxy.GetSession())).InvokeDestroy(true);
				}
				
				proxy.ConnectFail();
			}
			_conn_cache.Remove(conn);
		}
	}
	
	/// <summary>
	/// Fails any connection whose first cached call has waited more than SEND_CACHE_TIME_OUT, for
	/// example cached at 5000 and checked at 15001. A copy is iterated because ConnectFailed
	/// removes entries.
	/// </summary>
	public static void CheckTimeout()
	{
		long t=TimeUtility.currentTimeMillis;
		if(_conn_cache.Count!=0)
		{
			foreach(var e in new Dictionary<INetConnection, SessionImp_KeyValuePair>(_conn_cache))
			{
				if(t-e.Value.Key>SEND_CACHE_TIME_OUT)
				{//超时
					LogSystem<NetLog>.Error("send cache 连接超时！ addr="+e.Key.GetRemoteAddr());
					ConnectFailed(e.Key);
					e.Key.Close();
				}
			}
		}
	}
	
	
	
	
	
	
	/// <summary>
	/// Before the tunnel exists, the session sends a create request if it has no id and a rebuild
	/// request otherwise. Once the tunnel is established, the matching proxy receives this session
	/// and leaves the connection cache, and the connection entry is dropped when no proxies remain.
	/// </summary>
	private void SessionEstablished(bool virSessionEstablished, long objId, ObjectProxy proxy)
	{
		if (!virSessionEstablished) //如果不是虚拟session
		{
			_waiting_build_session.Add(proxy.identity(),this);//waiting表
			if (_sessionid == 0)
			{
				_establishing = true;
				SendSessionReq(proxy);
			}
			else
			{
				SendRebuildSession(proxy);	
			}
			
		}else//重置状态
		{
			var sessionId = GetSessionId();//自己的sessionid
			if (objId == proxy.identity())
			{
				SetSessionId(sessionId);
				_waiting_build_session.Remove(proxy.identity());
				proxy.ConnSuccess(this);//代理得到连接
				if (_conn_cache.ContainsKey(_conn)) //移除 peers conn 表
				{
					List<ObjectProxy> pens = _conn_cache[_conn].Value;
					pens.Remove(proxy);
					if (pens.Count == 0)
					{
						_conn_cache.Remove(_conn);
					}
				}
			}
			// The router index resets so that a later reconnect starts again from the first router
			// address.
			_cur_route_addr_index = 0;
			_establishing = false;
			_rebuilding = false;
		}
	}
	/// <summary>
	/// Tells the peer to close the tunnel, sending the id and access token, then tears down fully,
	/// because InvokeDestroy(false) always takes the full-destroy path.
	/// </summary>
	public void Close()
	{
		LogSystem<NetLog>.Info("close session!{0}",new global::System.Exception());
		if (_conn != null)
		{
			NetPacket packet = new NetPacket();
			packet.msgId = Protocal.MSG_ID_CLOSE_TUNNEL;
			packet.seq = 0;
			NetOutStream os = new NetOutStream(packet.bodyBuffer);
			os.Write(_sessionid);
			os.Write(_accesstoken);
			_conn.Send(packet);

		}
		else
		{
			LogSystem<NetLog>.Error("{0}", new global::System.Exception());
		}
		InvokeDestroy(false);
	}
	
	/// <summary>
	/// The heartbeat body carries only the session id and uses sequence 0 rather than a value from
	/// GetNextOutgoingSeq.
	/// </summary>
	protected void SendHeartbeat()
	{
		if(_conn!=null)
		{
			NetPacket packet = new NetPacket();
			packet.msgId = Protocal.MSG_ID_HEARTBEAT;
			packet.seq = 0;
			NetOutStream os = new NetOutStream(packet.bodyBuffer);
			os.Write(_sessionid);
			_conn.Send(packet);
			LogSystem<NetLog>.Debug("sendheartbeat to "+_conn.GetRemoteAddr());
		}
	}
	

    /// <summary>
    /// True while the connection is still connecting or a create or rebuild handshake is
    /// outstanding.
    /// </summary>
    public bool IsBuildingSession()
	{
		if(_conn!=null&&(!_conn.IsEstablished()))
			return true;
		
		return _establishing||_rebuilding;
	}
	
	/// <summary>
	/// True once every router address has been used in turn; OutGoing resets the index to 0 when it
	/// runs past the end.
	/// </summary>
	public bool TriedAllRouterAddrs()
	{
		return _cur_route_addr_index==System.Instance.GetRouterAddrs().Count;
	}
	
	/// <summary>
	/// The create request body holds a zero request id, the proxy identity, the connection's remote
	/// address and a fixed client tag.
	/// </summary>
	private void SendSessionReq(ObjectProxy proxy)
	{
		NetPacket packet = new NetPacket();
		packet.msgId = Protocal.MSG_ID_CREATE_TUNNEL_REQ;
		packet.seq = 0;
		NetOutStream os = new NetOutStream(packet.bodyBuffer);
		os.Write(0);
		os.Write(proxy.identity());
		new Addr(_conn.GetRemoteAddr()).Write(os);
		os.Write("client");	
		LogSystem<NetLog>.Debug("send create_session request! obj_id="+proxy.identity());

		_conn.Send(packet);
	}
	
	/// <summary>
	/// Unlike the create request, this one carries the existing session id and access token,
	/// followed by the stored remote address.
	/// </summary>
	private void SendRebuildSession(ObjectProxy proxy)
	{
		NetPacket packet = new NetPacket();
		packet.msgId = Protocal.MSG_ID_REBUILD_TUNNEL_REQ;
		packet.seq = 0;
		NetOutStream os = new NetOutStream(packet.bodyBuffer);
		os.Write(0);//requestid
		os.Write(proxy.identity());
		os.Write(_sessionid);
		os.Write(GetAccesstoken());
		new Addr(GetRemoteAddr()).Write(os);
		_conn.Send(packet);
	}

	
	
	/// <summary>
	/// Returns null when no session is waiting on that object id.
	/// </summary>
	public static SessionImp GetWaitingBuildSession(long obj_id)
	{
		SessionImp session=null;
		_waiting_build_session.TryGetValue(obj_id, out session);

		return session;
	}

	public void SetCurRouteAddrIndex(int index)
	{
		_cur_route_addr_index=index;
	}
	
	public void ResetSeq()
	{
		_incoming_seq=0;
		_outgoing_seq=0;
	}
	public  int GetSessionId()
	{
		return _sessionid;
	}
	
	public  void SetSessionId(int session_id)
	{
		_sessionid=session_id;		
	}
	
	public void SetRemoteHostName(string name)
	{
		_remote_host_name=name;
	}
	
	public string GetRemoteHostName()
	{
		return _remote_host_name;
	}

	public string GetAccesstoken()
	{
		return _accesstoken;
	}
	
	


	public void SetAccesstoken(string token)
	{
		_accesstoken = token;
	}

	/// <summary>
	/// When false, a closed connection only detaches the connection and calls the servlet's
	/// OnClosed instead of destroying the session.
	/// </summary>
	public void SetDestroyOnClosed(bool destroy)
	{
		_destroy_on_closed=destroy;
	}

    public bool DestroyOnClosed()
	{
		return _destroy_on_closed;
	}
};

}
