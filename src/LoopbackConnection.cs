namespace jalberio
{
	using global::System;

	public class LoopbackConnection : NetConnection
	{
		#region LoopbackConnection LoopbackConnection(Endport)
		public LoopbackConnection(Endport endport)
			: base(null, endport)
		{
		}
		#endregion
		
		#region void Send(NetPacket)
		public override void Send(NetPacket req)
		{
		}
		#endregion

		
		#region void Send(Request)
		public override void Send(Request req)
		{
			HandleRequest(req);
		}
		#endregion

		#region void Send(Response)
		public override void Send(Response res)
		{
			HandleResponse(res);
		}
		#endregion

		#region void Close()
		public override void Close()
		{
		}
		#endregion

		#region string GetRemoteAddr()
		public override string GetRemoteAddr()
		{
            return "localhost";
		}
		#endregion

		#region bool IsEstablished()
		public override bool IsEstablished()
		{
			return true;
		}
		#endregion

		#region ConnectionType GetConnectionType()
		public override ConnectionType GetConnectionType()
		{
			return ConnectionType.CT_loopback;
		}
		#endregion

		#region void HandleRequest(Request)
		public void HandleRequest(Request req)
		{
			req.conn = this;
			if (_endport != null)
			{
				_endport.Incoming(req);
			}
			else
			{
				LogSystem<NetLog>.Error("{0}", new global::System.Exception());
			}
		}
		#endregion

		#region void HandleResponse(Response)

		public void HandleResponse(Response res)
		{
			res.conn = this;
			ObjectProxy.Response(res);
		}
		#endregion
	}
}
