/*
 * Holds the integer message ids for login, handshake, heartbeat, tunnel and session messages, plus
 * a default buffer length. Being const, they are copied into any code that references them at
 * compile time.
 */
namespace jalberio
{
	public class Protocal
	{
		/// <summary>
		/// Request and response ids pair by name only; no numeric rule links them.
		/// </summary>
		public const int DEFAULT_BUFFER_LENGTH = 64;

		//login
		public const int MSG_ID_REQUEST = 12345;
		public const int MSG_ID_RESPONSE = 54321;

		//handshake
		////C2D_HAND_SHAKE_REQUEST
		public const int MSG_ID_HANDSHAKE_REQUEST = 23456;
		////C2D_HAND_SHAKE_RESPONSE
		public const int MSG_ID_HANDSHAKE_RESPONSE = 34567;
		////C2D_HAND_SHAKE_COMPLETE
		public const int MSG_ID_HANDSHAKE_COMPLETE = 45678;

		//heartbeat
		public const int MSG_ID_HEARTBEAT = 1234;

		//new tunnel
		public const int MSG_ID_CREATE_TUNNEL_REQ = 123;
		public const int MSG_ID_CREATE_TUNNEL_RET = 234;

		public const int MSG_ID_REBUILD_TUNNEL_REQ = 345;
		public const int MSG_ID_REBUILD_TUNNEL_RET = 456;

		public const int MSG_ID_FRONT_END_RSP = 567;

		public const int MSG_ID_SET_SESSION_ATTRIBUTE = 678; 

		public const int MSG_ID_CLOSE_TUNNEL = 1111;
		public const int MSG_ID_CONNECTION_CLOSED = 2222;
	}
}
