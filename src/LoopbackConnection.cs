namespace jalberio
{
	using global::System;
	using global::System.Runtime.CompilerServices;

	public class LoopbackConnection : NetConnection
	{
		#region LoopbackConnection LoopbackConnection(Endport)
		[MethodImpl(MethodImplOptions.NoInlining)]
		public LoopbackConnection(Endport endport)
			: base(null, endport)
		{
		}
		#endregion
		
		#region void Send(NetPacket)
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Send(NetPacket req)
		{
		}
		#endregion

		
		#region void Send(Request)
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Send(Request req)
		{
			HandleRequest(req);
		}
		#endregion

		#region void Send(Response)
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Send(Response res)
		{
			HandleResponse(res);
		}
		#endregion

		#region void Close()
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Close()
		{
		}
		#endregion

		#region string GetRemoteAddr()
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string GetRemoteAddr()
		{
            return "localhost";
		}
		#endregion

		#region bool IsEstablished()
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool IsEstablished()
		{
			return true;
		}
		#endregion

		#region ConnectionType GetConnectionType()
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override ConnectionType GetConnectionType()
		{
			return ConnectionType.CT_loopback;
		}
		#endregion

		#region void HandleRequest(Request)
		[MethodImpl(MethodImplOptions.NoInlining)]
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

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void HandleResponse(Response res)
		{
			res.conn = this;
			ObjectProxy.Response(res);
		}
		#endregion
	}
}
