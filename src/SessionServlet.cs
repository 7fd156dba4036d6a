/*
 * Servlet that holds the session it serves; Close forwards to that session, and the virtual hooks
 * OnBind, OnClosed and Destroy do nothing by default.
 */
namespace jalberio {
    public class SessionServlet:Servlet{
	private Session _session;

	public SessionServlet(bool reg,long id):base(reg,id){}
	public void Close() 
	{
		if(_session!=null)
			_session.Close();
	}	

	public void SetSession(Session session)
	{
		_session=session;
	}
	
	public Session GetSession()
	{
		return _session;
	}
	
	public virtual void OnBind() 
	{ 
	}
	public virtual void OnClosed() 
	{ 
	}
	public virtual void Destroy() 
	{
	}
	
};
}
