// Stand-in for the jalberio server, which is not part of the project and is not to be had. It plays the
// server's side of the messages that NetConnection and SessionImp send and handle, and nothing more, with
// the library's own classes, and hosts the example's Echo servlet as object 1.
// Start: dotnet run --project stubs/Server -- PORT
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using jalberio.example;

namespace jalberio.server
{
		public class Server : Application
		{
				public Addr			addr_;

				Socket				listener_;

				int					last_session_id_ = 0;

				bool				stopped_ = false;

				public Server(ushort port) : base("server", false)
				{
						addr_ = new Addr("127.0.0.1", port);
				}

				public override void Init()
				{
						LogSystemBase.OnOutput = (sender, type, msg) => Console.Error.WriteLine(msg);
						System.Instance.RegisterProxyFactory("Echo", new EchoProxyFactory());
						new EchoServlet(true, 1, "server");

						listener_ = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
						listener_.Bind(new IPEndPoint(IPAddress.Parse(addr_.ip), addr_.port));
						listener_.Listen(16);
						new Thread(Accept) { IsBackground = true }.Start();
						LogSystem<SystemLog>.Info("listening on " + addr_);
				}

				void Accept()
				{
						while(true)
						{
								Socket socket = listener_.Accept();
								System.Instance.Post(s => new ServerConnection(socket, this).Start());
						}
				}

				public int NextSessionId()
				{
						return ++last_session_id_;
				}

				public override void HandleCommand(string cmd)
				{
						if((cmd == null || cmd.Trim() == "quit") && !stopped_)
						{
								stopped_ = true;
								Stop();
						}
				}

				public static void Main(string[] args)
				{
						Server server = new Server(ushort.Parse(args[0]));
						server.Start();
						server.Run();
				}
		} // endof class Server
} // endof namespace
