using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using jalberio.example;
using Xunit;

namespace jalberio.tests
{
	public class WatchServlet : SessionServlet
	{
		/// <summary>
		/// Set by OnClosed or Destroy; Dropped waits until it is not null.
		/// </summary>
		public string seen;
		public WatchServlet() : base(false, 0) { }
		public override void OnClosed() { seen = "closed"; }
		public override void Destroy() { seen = "destroyed"; }
	}

	// Init里绑定已被占用的对象id
	public class TwiceBoundApp : Application
	{
		public TwiceBoundApp() : base("test", false) { }
		/// <summary>
		/// Object 2 is already held by the client EchoServlet that the RemoteTests constructor
		/// creates, so StartReportsAFailedInit expects Start to return false.
		/// </summary>
		public override void Init() { new EchoServlet(true, 2, "again"); }
	}

	// 每个测试在空闲端口上启动替身服务器，本进程作为客户端
	public class RemoteTests : IDisposable
	{
		/// <summary>
		/// Static because the Echo factory and client servlet 2 are set up once per test process,
		/// while System.Instance.Init runs for every test.
		/// </summary>
		static bool client_ready_;
		Process server_;
		Addr addr_;
		BlockingCollection<string> printed_ = new BlockingCollection<string>();

		public RemoteTests()
		{
			addr_ = FreeAddr();

			ManualResetEventSlim listening = new ManualResetEventSlim();
			// Server log lines on standard error are only scanned for "listening", which
			// Server.Init logs once its socket listens.
			server_ = Launch("Server.dll " + addr_.port, (s, e) => { if (e.Data != null) printed_.Add(e.Data); },
				(s, e) => { if (e.Data != null && e.Data.Contains("listening")) listening.Set(); });
			Assert.True(listening.Wait(20000));

			System.Instance.Init("test", false, EndportType.EndportCoroutine);
			if (!client_ready_)
			{
				client_ready_ = true;
				System.Instance.RegisterProxyFactory("Echo", new EchoProxyFactory());
				new EchoServlet(true, 2, "client");
			}
		}

		// 在测试目录里用dotnet启动一个程序，逐行读它的标准输出和标准错误
		static Process Launch(string args, DataReceivedEventHandler printed, DataReceivedEventHandler logged)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet", args);
			info.WorkingDirectory = AppContext.BaseDirectory;
			info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
			Process process = Process.Start(info);
			process.OutputDataReceived += printed;
			process.ErrorDataReceived += logged;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		// 一个此刻没有人监听的地址
		static Addr FreeAddr()
		{
			// Port 0 lets the system pick a free port; stopping the listener leaves that address
			// with nothing listening.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Addr addr = new Addr("127.0.0.1", (ushort)((IPEndPoint)free.LocalEndpoint).Port);
			free.Stop();
			return addr;
		}

		public void Dispose()
		{
			server_.Kill(true);
			server_.WaitForExit();
		}

		// 推动客户端直到有结果
		static object Pump(Func<object> result, long wait = 10000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Returns null when result stays null past wait milliseconds; the client only
			// progresses inside Update, which runs every 5 ms.
			while (result() == null && watch.ElapsedMilliseconds < wait)
			{
				System.Instance.Update();
				Thread.Sleep(5);
			}
			return result();
		}

		object Say(EchoProxy proxy, string text, long wait = 10000)
		{
			object answer = null;
			proxy.Say(text, a => answer = a, e => answer = e);
			return Pump(() => answer, wait);
		}

		EchoProxy Proxy(long id)
		{
			// Reads addr_ when called, so tests that reassign addr_ first point the proxy
			// elsewhere.
			return (EchoProxy)System.Instance.CreateProxy("Echo", id, new List<Addr> { addr_ });
		}

		[Fact]
		public void RemoteCallAnswers()
		{
			Assert.Equal("server: hello", Say(Proxy(1), "hello"));
		}

		// 服务器打印的下一行
		string Printed()
		{
			string line = null;
			Pump(() => line ?? (printed_.TryTake(out line) ? line : null));
			return line;
		}

		// 建好会话，交给服务器一条命令，等客户端的SessionServlet看到结果
		string Dropped(EchoProxy proxy, params string[] commands)
		{
			Assert.Equal("server: hello", Say(proxy, "hello"));
			// The server prints "session N" when it creates a session, so word 1 is N.
			string id = Printed().Split(' ')[1];
			WatchServlet watch = new WatchServlet();
			System.Instance.GetEndport().BindSession(proxy.GetSession(), watch);
			foreach (string command in commands)
				server_.StandardInput.WriteLine(command.Replace("ID", id));
			Pump(() => watch.seen);
			return watch.seen;
		}

		// 握手完成、会话还没建好时的第二个调用等会话建好再发
		[Fact]
		public void CallWhileTheSessionIsBuiltWaitsForIt()
		{
			EchoProxy proxy = Proxy(1);
			object first = null;
			proxy.Say("first", a => first = a, e => first = e);
			SessionImp session = (SessionImp)proxy.GetSession();
			// Waits for the handshake only. The session id is still 0, so the second Say is issued
			// before the session exists, and the test expects it to be sent once the session is
			// built.
			Pump(() => session.GetConnection().IsEstablished() ? "" : null);
			Assert.Equal(0, session.GetSessionId());
			Assert.Equal("server: second", Say(proxy, "second"));
			Assert.Equal("server: first", first);
		}

		[Fact]
		public void ServerCallsClientObject()
		{
			Assert.Equal("server: hello", Say(Proxy(1), "hello"));
			// Asks the server to call object 2 of this client over session N; the client servlet
			// answers "client: hi", which the server prints.
			server_.StandardInput.WriteLine("call " + Printed().Split(' ')[1] + " 2 hi");
			Assert.Equal("client: hi", Printed());
		}

		[Fact]
		public void KeptSessionIsRebuiltOnNewConnection()
		{
			EchoProxy proxy = Proxy(1);
			// "attr ID 0" turns off destroy-on-closed on both ends before the drop, so the client
			// sees closed, not destroyed. The next call is expected to keep the session and its id
			// on a new connection, with no new "session" line from the server.
			Assert.Equal("closed", Dropped(proxy, "attr ID 0", "drop ID"));
			SessionImp session = (SessionImp)proxy.GetSession();
			int id = session.GetSessionId();
			NetConnection old_conn = session.GetConnection();

			Assert.Equal("server: again", Say(proxy, "again"));
			Assert.Same(session, proxy.GetSession());
			Assert.Equal(id, session.GetSessionId());
			Assert.NotSame(old_conn, session.GetConnection());
			Assert.Equal(0, printed_.Count);
		}

		[Fact]
		public void DroppedSessionIsDestroyedAndCreatedAnew()
		{
			EchoProxy proxy = Proxy(1);
			// Without attr, the drop destroys the session, and the next call makes the server
			// print a new "session N" line.
			Assert.Equal("destroyed", Dropped(proxy, "drop ID"));
			Assert.Equal("server: again", Say(proxy, "again"));
			Assert.StartsWith("session ", Printed());
		}

		[Fact]
		public void NothingListeningIsConnectionRefuse()
		{
			addr_ = FreeAddr();
			Assert.IsType<ExceptionConnectionRefuse>(Say(Proxy(1), "hello"));
		}

		[Fact]
		public void FailsOverToTheAddressThatListens()
		{
			List<Addr> addrs = new List<Addr> { FreeAddr(), addr_ };
			// Each of 8 fresh proxies lists a dead address before the live one and must still be
			// answered.
			for (int i = 0; i < 8; ++i)
				Assert.Equal("server: " + i, Say((EchoProxy)System.Instance.CreateProxy("Echo", 1, addrs), i.ToString()));
		}

		[Fact]
		public void RoutedProxyFailsOverToTheNextRouter()
		{
			System.Instance.SetUseRouter(true);
			System.Instance.SetRouterAddrs(new List<Addr> { FreeAddr(), addr_ });
			try
			{
				// With routing on, a null address list gives a routed proxy, which the test
				// expects to reach the server through the second router address. The finally block
				// turns routing off again for later tests.
				EchoProxy proxy = (EchoProxy)System.Instance.CreateProxy("Echo", 1, null);
				Assert.Equal(ObjectProxy.ProxyType.PROXY_ROUTED, proxy.GetProxyType());
				Assert.Equal("server: routed", Say(proxy, "routed"));
			}
			finally
			{
				System.Instance.SetUseRouter(false);
				System.Instance.SetRouterAddrs(new List<Addr>());
			}
		}

		// 应答里读出的代理沿用应答所在的会话
		[Fact]
		public void ProxyReadFromAnAnswerSharesItsSession()
		{
			EchoProxy proxy = Proxy(1);
			EchoProxy loaded = null;
			proxy.Say("hello", a =>
			{
				NetBuffer buf = new NetBuffer();
				// Serialises a new EchoProxy(1) and loads it back inside the answer callback; the
				// test expects the loaded proxy to use the same session as the answer.
				Serializer.Save(new NetOutStream(buf), 0, typeof(EchoProxy), new EchoProxy(1));
				loaded = Serializer.Load<EchoProxy>(new NetInStream(buf), 0);
			}, null);
			Pump(() => loaded);
			Assert.Equal("server: back", Say(loaded, "back"));
			Assert.Same(proxy.GetSession(), loaded.GetSession());
		}

		// 示例程序在自己的进程里：Start、命令线程、Run、HandleCommand和Stop
		[Fact]
		public void ExampleAnswersPingAndStopsOnQuit()
		{
			BlockingCollection<string> printed = new BlockingCollection<string>();
			BlockingCollection<string> logged = new BlockingCollection<string>();
			Process example = Launch("example.dll " + addr_, (s, e) => { if (e.Data != null) printed.Add(e.Data); },
				(s, e) => { if (e.Data != null) logged.Add(e.Data); });
			try
			{
				string line;
				example.StandardInput.WriteLine("ping");
				Assert.True(printed.TryTake(out line, 10000));
				Assert.Equal("pong", line);
				example.StandardInput.WriteLine("quit");
				Assert.True(example.WaitForExit(5000));
				// The untimed WaitForExit also waits until the redirected output has been read, so
				// logged is complete before the next assert.
				example.WaitForExit();
				Assert.Equal(0, example.ExitCode);
				Assert.Contains("[Info]:stop!", logged);
			}
			finally
			{
				if (!example.HasExited)
					example.Kill(true);
			}
		}

		[Fact]
		public void StartReportsAFailedInit()
		{
			Assert.False(new TwiceBoundApp().Start());
		}

		[Fact]
		public void ServerThatNeverAnswersIsConnectionRefuse()
		{
			TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			silent.AcceptTcpClientAsync();
			addr_ = new Addr("127.0.0.1", (ushort)((IPEndPoint)silent.LocalEndpoint).Port);
			Assert.IsType<ExceptionConnectionRefuse>(Say(Proxy(1), "hello", 20000));
			silent.Stop();
		}

		// 服务器发完包头和半个包体就断开
		[Fact]
		public void PeerClosingInsideAPacketIsConnectionRefuse()
		{
			TcpListener half = new TcpListener(IPAddress.Loopback, 0);
			half.Start();
			half.AcceptSocketAsync().ContinueWith(accepted =>
			{
				NetPacket p = new NetPacket();
				p.msgId = Protocal.MSG_ID_HANDSHAKE_REQUEST;
				new NetOutStream(p.bodyBuffer).Write("challenge");
				p.encode(0);
				// Sends the full 16-byte head but only 2 body bytes, then closes, so the client
				// loses the connection inside a packet.
				accepted.Result.Send(p.headBuffer.buffer, 16, SocketFlags.None);
				accepted.Result.Send(p.bodyBuffer.buffer, 2, SocketFlags.None);
				accepted.Result.Close();
			});
			addr_ = new Addr("127.0.0.1", (ushort)((IPEndPoint)half.LocalEndpoint).Port);
			Assert.IsType<ExceptionConnectionRefuse>(Say(Proxy(1), "hello", 5000));
			half.Stop();
		}
	}
}
