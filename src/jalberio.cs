using System;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Hashtable=System.Collections.Hashtable;

namespace jalberio
{
/// <summary>
/// Measures elapsed microseconds per thread: Start sets the base, End reports time since Start, and
/// DoCheckPoint reports time since the previous checkpoint or Start.
/// </summary>
public sealed class TimeSnapshot
{
	long m_startTime;
	long m_lastTime;
	long m_now;
	
	
	/// <summary>
	/// ThreadStatic gives each thread its own instance; the initializer only applies on the first
	/// thread, so other threads see null and getInstance creates their instance lazily.
	/// </summary>
	[ThreadStatic] static TimeSnapshot s_instance = null;
	static TimeSnapshot getInstance() { return s_instance==null?(s_instance=new TimeSnapshot()):s_instance; }
	
	public static void Start() { getInstance().start(); }
	public static long End() { return getInstance().end(); }
	public static long DoCheckPoint() { return getInstance().checkpoint(); }
	
	      void start() { 
		// Resetting both fields makes the first DoCheckPoint after Start measure from Start.
		m_lastTime = m_startTime = TimeUtility.GetElapsedTimeUs();
	}
	
	long end() {
		// End leaves m_lastTime untouched, so later checkpoints still measure from the last
		// checkpoint; before any Start, m_startTime is 0 and the raw timestamp is returned.
		m_now = TimeUtility.GetElapsedTimeUs();
		return m_now - m_startTime;
	}
	
	long checkpoint() {
		// If called before Start, m_lastTime is 0, so the first result is the whole timestamp
		// rather than an interval.
		var c = TimeUtility.GetElapsedTimeUs();
		var df = c - m_lastTime;
		m_lastTime = c;
		return df;
	}
}

public static class TimeUtility
{
	public static long currentTimeMillis
	{
		// Wall-clock Unix milliseconds in UTC, so it can jump when the system clock is changed.
		get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
	}

	public static long GetElapsedTimeUs()
	{
		// Converts ticks to microseconds: with a Frequency of 10,000,000 the factor is 0.1, so
		// 25,000,000 ticks become 2,500,000. The origin is arbitrary, so only differences are
		// meaningful.
		return (long)(Stopwatch.GetTimestamp() * (1000000.0 / Stopwatch.Frequency));
	}
}

public static class CryptUtil
{
	// 握手挑战的应答: 挑战串的SHA-256摘要
	public static string Challenge(string challenge)
	{
		// Convert.ToHexString yields 64 uppercase hex characters for the 32-byte digest.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(challenge)));
	}
}

public enum LocalError {
	LE_BAD_CAST = 12,
}
}

public interface IPair
{
	object key { get; set; }
	object value { get; set; }
	Type keyType { get; }
	Type valueType { get; }
}

namespace jalberio
{
internal struct IntPair
{
	public int first;
	public int second;
}
public delegate void Callback();
public delegate void Callback<T1>(T1 t1);
public delegate void Callback<T1, T2>(T1 t1, T2 t2);
public delegate void Callback<T1, T2, T3>(T1 t1, T2 t2, T3 t3);
public delegate void Callback<T1, T2, T3, T4>(T1 t1, T2 t2, T3 t3, T4 t4);
public delegate void Callback<T1, T2, T3, T4, T5>(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5);

public delegate void ConnectResultDelegate(INetConnection c);

public enum ConnectionType {
	CT_outgoing,
	CT_incoming,
	CT_loopback,
}

public enum EndportType { 
    EndportCoroutine,
    EndportThread,
}

public delegate void ErrorDelegte(INetConnection c, SocketError e);

public enum HandshakeType {
	HT_Client,			/// 表示这是一个客户端连接
	HT_Route,			/// 表示这是一个路由连接
}
	

public interface INetConnection {
	void Close();
	bool IsEstablished();
	void Send(NetPacket req);
	void Send(Request req);
	void Send(Response res);
	string GetRemoteAddr();
	ConnectionType GetConnectionType();
	/// <summary>
	/// Handlers for a successful connect, errors on an open link, and failed connect attempts; the
	/// latter two also receive the SocketError.
	/// </summary>
	ConnectResultDelegate onConnectted { get; set; }
	ErrorDelegte onError { get; set; }
	ErrorDelegte onConnectFail { get; set; }
}

public interface IProxyFactory
{
	ObjectProxy CreateProxy(long id);
}
	

public enum InternalMsgConst { 
	//基本协议消息
	EC_Success,
	EC_Fail,
	EC_AddrResolveFail,
	EC_SessionExists,

	// 设置会话关闭时销毁
	SET_SESSION_DESTROY_ON_CLOSED,
}

public delegate void LogSystemOutputDelegation (Type sender, Log_Type type, string msg);

public enum Log_Type {
	LT_Debug,
	LT_Info,
	LT_Warn,
	LT_Error,
	LT_Assert,
}
public delegate void MyAction();

public delegate void MyAction<T1>(T1 t1);

public delegate void MyAction<T1, T2>(T1 t1, T2 t2);

public delegate void MyAction<T1, T2, T3>(T1 t1, T2 t2, T3 t3);

public delegate void MyAction<T1, T2, T3, T4>(T1 t1, T2 t2, T3 t3, T4 t4);

public delegate R MyFunc<out R>();

public delegate R MyFunc<T1, out R>(T1 t1);

public delegate R MyFunc<T1, T2, out R>(T1 t1, T2 t2);

public delegate R MyFunc<T1, T2, T3, out R>(T1 t1, T2 t2, T3 t3);

public delegate void MyThreadEventDelegate();
/// <summary>
/// Load and Save must read and write fields in the same order for a saved object to load back
/// correctly.
/// </summary>
public interface ProtoBuffer {
	void Load(NetInStream ins);
	void Save(NetOutStream os);
}
public interface Session {
	void Close();
	void SetDestroyOnClosed(bool destroy_on_closed);
	bool IsTrustable();
	void SetTrustable(bool trustable);

	string GetRemoteAddr();
	NetConnection GetConnection();

	void SetSessionServlet(SessionServlet servlet);
}
public enum SessionEndpointType {
	SEPT_incoming,		/// 表示这是一个客户端对当前服务器的连接
	SEPT_incomingRoute,	/// 表示这是一个路由到当前服务器的连接
	SEPT_outgoing,		/// 表示这是一个当前服务器对External的连接
	SEPT_outgoingRoute,	/// 表示这是一个当前服务内部的其它线程的连接
	SEPT_loopback,		/// 表示这是一个当前服务对自身的连接
}
}
