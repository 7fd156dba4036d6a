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

				// call SESSION OBJECT TEXT | attr SESSION 0|1 | drop SESSION | close SESSION | quit
				public override void HandleCommand(string cmd)
				{
						string[] words = (cmd == null ? "quit" : cmd.Trim()).Split(' ', 3);
						if(words[0] == "quit")
						{
								Stop();
								return;
						}
						if(words.Length < 2)
						{
								Console.WriteLine("commands: call SESSION OBJECT TEXT | attr SESSION 0|1 | drop SESSION | close SESSION | quit");
								return;
						}

						int session_id = int.Parse(words[1]);
						SessionImp session = System.Instance.GetSessionManager().GetIncomingSession(session_id);
						if(session == null || session.GetConnection() == null)
						{
								Console.WriteLine("no connected session " + session_id);
								return;
						}

						NetPacket p = new NetPacket();
						NetOutStream os = new NetOutStream(p.bodyBuffer);
						if(words[0] == "call")
						{
								string[] args = words[2].Split(' ', 2);
								EchoProxy proxy = (EchoProxy)System.Instance.CreateFixedProxy(long.Parse(args[0]), "Echo", session);
								proxy.Say(args.Length > 1 ? args[1] : "", Console.WriteLine,
										e => Console.WriteLine(e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e)));
						}
						else if(words[0] == "attr")
						{
								bool destroy_on_closed = words[2] != "0";
								session.SetDestroyOnClosed(destroy_on_closed);
								p.msgId = Protocal.MSG_ID_SET_SESSION_ATTRIBUTE;
								os.Write(session_id);
								os.Write((int)InternalMsgConst.SET_SESSION_DESTROY_ON_CLOSED);
								os.Write(destroy_on_closed);
								session.GetConnection().Send(p);
						}
						else if(words[0] == "drop")
						{
								p.msgId = Protocal.MSG_ID_CONNECTION_CLOSED;
								os.Write(session_id);
								session.GetConnection().Send(p);
								session.InvokeDestroy(true);
						}
						else if(words[0] == "close")
						{
								session.Close();
						}
				}

				public static void Main(string[] args)
				{
						Server server = new Server(ushort.Parse(args[0]));
						if(server.Start())
								server.Run();
				}
		} // endof class Server
} // endof namespace
