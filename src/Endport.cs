/*
 * Keeps a map from object id to servlet for one named endpoint and links sessions with their
 * session servlets. It builds fixed proxies that reach a local servlet through a loopback
 * connection, and passes incoming requests to a ThreadExecutor created over the IO service.
 */
using System.Collections.Generic;

namespace jalberio
{
		public class Endport
		{
				
				Executor					executor_;
				
				IOService					service_;
				
				Dictionary<long,Servlet>	imp_map_ = new Dictionary<long, Servlet>();
				
				string						name_ = "";
		
				public Endport(IOService service, string name, EndportType adaptType)
				{
						service_ 		= service;
	 					name_			= name;
	 					executor_ 		= new ThreadExecutor(this,service_);
				}
				
				public void Stop()
				{	
				}

				public Servlet FindServlet(long id)
				{
						Servlet imp = null;
						imp_map_.TryGetValue(id, out imp);
						return imp;
				}
				
				public string Name()
				{
						return name_;
				}
				
				void AssertNotBound(long id)
				{
						if(FindServlet(id) != null)
						{
								throw new ExceptionObjectIdInUse(id);
						}
				}
				
				bool TryBind(long id, Servlet imp)
				{
						if(imp_map_.ContainsKey(id))
						{
								return false;
						}
						
						imp_map_.Add(id, imp);
						return true;
				}
		
				void UnbindSerlvet(long id)
				{
						imp_map_.Remove(id);
				}
				
				public void Bind(Servlet imp)
				{
						// AssertNotBound throws ExceptionObjectIdInUse for an id that is already
						// taken, so TryBind then adds the servlet.
						AssertNotBound(imp.Id());
						TryBind(imp.Id(), imp);
				}
				
				public void Unbind(long id)
				{
						// Removing an id that is not bound does nothing.
						UnbindSerlvet(id);
				}
				
				public void BindSession(Session c , SessionServlet s)
				{
						if(c==null || s ==null)
						{
								LogSystem<SystemLog>.Error("BindSession null");
								return;
						}
							
						// Both links are set before OnBind, so the servlet can already reach its
						// session there.
						c.SetSessionServlet(s);
						s.SetSession(c);
						s.OnBind();
				}

				public void UnbindSession(SessionServlet s)
				{
						// Throws NullReferenceException if the servlet has no session.
						s.GetSession().SetSessionServlet(null);
						s.SetSession(null);
				}

				public ObjectProxy GetFixedProxy(long id)
				{
						Servlet imp = FindServlet(id);
						if(imp!=null)
						{
								ObjectProxy proxy = StubManager.Instance.CreateStub(imp.InterfaceName(),id);
								proxy.SetProxyType(ObjectProxy.ProxyType.PROXY_FIXED);
								
								// The session's Addr is empty, which IsValid reports as invalid;
								// its connection is a LoopbackConnection over this endport instead
								// of a network address.
								SessionImp session = new SessionImp( SessionEndpointType.SEPT_loopback ,new Addr()  );
								session.SetConnection( new LoopbackConnection(this) );
								
								proxy.SetSession(session);
								return proxy;
						}
						
						throw new ExceptionObjectNotExist(id);
				}
				
				public void Incoming(Request req)
				{
						executor_.Execute(req);
				}
		} // endof class Endport
} // endof namespace
