/*
 * A process-wide singleton ties together the IO service, network system, default endport and
 * session manager, plus the locator and router address lists. Init builds the endport and network
 * system once. Update, called from Application.Run, polls the IO service that Post feeds and then
 * checks proxy and session timeouts. The proxy factory methods choose between routed and fixed
 * proxies from the router flag, the given addresses and the connection of the call in progress.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace jalberio
{
	public class System
	{
			#region SystemSingleton

			public static System Instance
			{
					get{ return _instance; }
			}
			
			static System _instance = new System();
			#endregion
        
        
			IOService			io_service_ = new IOService();

			NetworkSystem		net_ = null;
			
			Endport				endport_;
        
			SessionManager		session_manager_ = new SessionManager();
			
			bool				endpoint_init_ = false;

			string				current_remote_addr_="";

			List<Addr>			locator_addrs_ = new List<Addr>();
			List<Addr>			router_addrs_ = new List<Addr>();

			bool				use_router_ = false;
			
			public void			Init( string app_name , bool need_config, EndportType endport_tpye )
			{
					// Later calls do nothing, so the first caller's endport type sticks.
					if(!endpoint_init_)
					{
							endpoint_init_ = true;
							
							endport_ = new Endport(io_service_,"default",endport_tpye);
							
							net_ = new NetworkSystem(io_service_, endport_ );
							
							Exceptions.Init();
					}
			}

			public void 	AddLocatorAddr(Addr addr)
			{
					locator_addrs_.Add(addr);
			}

			public void		SetUseRouter( bool use )
			{
					use_router_ = use;
			}
			public void		AddRouterAddr( Addr addr )
			{
					router_addrs_.Add(addr);
			}

			public void		SetLocatorAddrs( List<Addr> addrs )
			{
					// Stores the caller's list itself, so later edits to that list change these
					// addresses.
					locator_addrs_ = addrs;
			}
			public void		SetRouterAddrs( List<Addr> addrs )
			{
					router_addrs_ = addrs;
			}

			public List<Addr>	GetRouterAddrs()
			{
					return router_addrs_;
			}

			IOService			GetIOService()
			{
					return io_service_;
			}
			
			public NetworkSystem	GetNetworkSubsystem()
			{
					return net_;
			}
			
			public SessionManager	GetSessionManager()
			{
					return session_manager_;
			}

			public void SetCurrentRemoteAddr(string addr)
			{
				    // Read by CreateProxy(int, Location) to find the outgoing session.
				    current_remote_addr_ = addr;
			}

							
			public void				Update()
			{
					io_service_.Poll();
					ObjectProxy.CheckTimeout();
					SessionImp.CheckTimeout();
					session_manager_.Update(TimeUtility.currentTimeMillis);
			}

			public void				Stop()
			{
					session_manager_.Stop();
					// Gives the session manager half a second before the endport and network
					// system stop; afterwards both fields are null, and a second Stop would throw
					// on endport_.
					Thread.Sleep(500);
											
					endport_.Stop();
					endport_ = null;
					net_.Stop();
					net_= null;
			}
			
			public void		Post( Action<IOService> act )
			{
					io_service_.Post(act);
			}
			
			public Endport	GetEndport()
			{
					return endport_;
			}
			

			public void		RegisterProxyFactory( string service_name , IProxyFactory factory )
			{
					StubManager.Instance.RegisterFactory( service_name,factory );
			}
			

			public ObjectProxy CreateProxy(string interface_name,long id , List<Addr> addrs )
			{
					ObjectProxy proxy = StubManager.Instance.CreateStub(interface_name,id);
					if( addrs != null)
					{
							proxy.SetAddrs(addrs);
							// Example: empty addrs with routing on gives a routed proxy; addrs
							// with entries keep the stub's own proxy type; null addrs with routing
							// off leave the proxy as created.
							if(addrs.Count == 0 && use_router_)
							{	
									proxy.SetProxyType(ObjectProxy.ProxyType.PROXY_ROUTED); 	
							}
					}
					else if( use_router_ )
					{
							proxy.SetProxyType(ObjectProxy.ProxyType.PROXY_ROUTED); 
					}
						
					return proxy;
			}
			
			public ObjectProxy CreateFixedProxy(long identity, string inf, Session session)
			{
					// Both failures log and return null instead of throwing.
					if(session == null)
					{
							LogSystem<SystemLog>.Error("{0}", new Exception());
							return null;
					}
					
					if(session.GetConnection() == null)
					{
							LogSystem<SystemLog>.Error("{0}", new Exception());
							return null;
					}
					
					ObjectProxy proxy = StubManager.Instance.CreateStub(inf,identity);
					proxy.SetProxyType(ObjectProxy.ProxyType.PROXY_FIXED);
					proxy.SetSession(session);
					
					return proxy;
			}

			public ObjectProxy CreateProxy(int proxy_type , Location loc)
			{
					NetConnection conn = ObjectProxy.GetCurrentConn();
					SessionImp	session = null ;

					if(conn!=null && conn.GetConnectionType() == ConnectionType.CT_outgoing)
					{
							// session stays null for any other connection, so in that case the
							// proxy below gets a null session.
							session = session_manager_.GetOutgoingSession(current_remote_addr_,ObjectProxy.GetCurrentSessionId());				
					}

					ObjectProxy proxy = StubManager.Instance.CreateStub(loc.interface_name,loc.identity); 
					
					if(conn!=null && conn.GetConnectionType() == ConnectionType.CT_outgoing)
					{
							// Parses the session's remote "host:port" text, so "hostA:7000" gives
							// one Addr with port 7000; a null session here throws.
							Addr	addr = new Addr(session.GetRemoteAddr());
							List<Addr>	vec = new List<Addr>();
							vec.Add(addr);

							proxy.SetAddrs(vec);

							if(use_router_)
							{ 
									proxy.SetProxyType(ObjectProxy.ProxyType.PROXY_ROUTED);
							}
					}
					else
					{
							proxy.SetProxyType(ObjectProxy.ProxyType.PROXY_FIXED);
					}
					
					proxy.SetSession(session);
					
					return proxy;
			}
			
	} // endof class System
} // endof namespace
