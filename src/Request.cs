/*
 * Headers and wire codecs for calls and replies. Request.encode writes obj_id, method_id, call_id,
 * session, service_type and flags, 20 bytes, then the body with its varint length. Response writes
 * call_id, session and result, 12 bytes, then the body. Each decode reads the same fields in the
 * same order.
 */
namespace jalberio
{
		public class RequestHeader
		{
				public enum Flag
				{
						FLAG_ONEWAY = 1,
				}

				public long			obj_id;
				public ushort		method_id;
				public uint			call_id;
				public int			session;
				public byte			service_type;
				public byte			flags;

				/// <summary>
				/// Flags form a bit set: SetFlag ORs a bit in and never clears one, and TestFlag
				/// checks just that bit.
				/// </summary>
				public void SetFlag(Flag flag)
				{
						flags |= (byte)flag;
				}

				public bool TestFlag(Flag flag)
				{
						return (flags & (byte)flag) != 0;
				}

				public void SetSession(int session_id)
				{
						session = session_id;
				}

				public int GetSession()
				{
						return session;
				}
		} // endof class RequestHeader

		public class Request
		{
				public RequestHeader	header = new RequestHeader();
				public NetBuffer		buff = new NetBuffer();
				public NetConnection	conn;
				public SessionImp		session;

				public void encode(NetOutStream os)
				{
						os.Write(header.obj_id);
						os.Write(header.method_id);
						// call_id goes on the wire as an int and decode casts it back to uint, so
						// the 32-bit pattern survives: 4294967295 is written as -1 and read back
						// as 4294967295.
						os.Write((int)header.call_id);
						os.Write(header.session);
						os.Write(header.service_type);
						os.Write(header.flags);
						os.Write(buff);
				}

				public void decode(NetInStream ins)
				{
						int call_id;
						ins.Read(out header.obj_id);
						ins.Read(out header.method_id);
						ins.Read(out call_id);
						ins.Read(out header.session);
						ins.Read(out header.service_type);
						ins.Read(out header.flags);
						ins.Read(out buff);
						// call_id is read into an int local first because the stream has no uint
						// overload.
						header.call_id = (uint)call_id;
				}
		} // endof class Request

		public class ResponseHeader
		{
				public uint			call_id;
				public int			session;
				public int			result;

				public int GetSession()
				{
						return session;
				}
		} // endof class ResponseHeader

		public class Response
		{
				public ResponseHeader	header = new ResponseHeader();
				public NetBuffer		buff = new NetBuffer();
				public NetConnection	conn;
				public SessionImp		session;

				public void encode(NetOutStream os)
				{
						os.Write((int)header.call_id);
						os.Write(header.session);
						os.Write(header.result);
						os.Write(buff);
				}

				public void decode(NetInStream ins)
				{
						int call_id;
						ins.Read(out call_id);
						ins.Read(out header.session);
						ins.Read(out header.result);
						ins.Read(out buff);
						header.call_id = (uint)call_id;
				}
		} // endof class Response
} // endof namespace
