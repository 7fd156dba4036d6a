/*
 * A socketless connection that hands requests sent through it to its own endport and responses to
 * ObjectProxy, setting itself as each one's connection. Raw packets and Close do nothing, and it
 * always reports itself established.
 */
namespace jalberio
{
	using global::System;

	public class LoopbackConnection : NetConnection
	{
		public LoopbackConnection(Endport endport)
			: base(null, endport)
		{
		}
		
		public override void Send(NetPacket req)
		{
		}

		
		public override void Send(Request req)
		{
			HandleRequest(req);
		}

		public override void Send(Response res)
		{
			HandleResponse(res);
		}

		public override void Close()
		{
		}

		public override string GetRemoteAddr()
		{
            return "localhost";
		}

		public override bool IsEstablished()
		{
			return true;
		}

		public override ConnectionType GetConnectionType()
		{
			return ConnectionType.CT_loopback;
		}

		public void HandleRequest(Request req)
		{
			req.conn = this;
			if (_endport != null)
			{
				_endport.Incoming(req);
			}
			else
			{
				// With no endport the request is dropped and only an error is logged.
				LogSystem<NetLog>.Error("{0}", new global::System.Exception());
			}
		}

		public void HandleResponse(Response res)
		{
			res.conn = this;
			ObjectProxy.Response(res);
		}
	}
}
