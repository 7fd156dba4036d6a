using System;
using System.Collections.Generic;

namespace jalberio.example
{
		// 会话关闭或销毁时告诉用户
		public class ClientSessionServlet : SessionServlet
		{
				public ClientSessionServlet() : base(false, 0)
				{}

				public override void OnClosed()
				{
						Console.WriteLine("closed");
				}

				public override void Destroy()
				{
						Console.WriteLine("destroyed");
				}
		} // endof class ClientSessionServlet

		public class Program : Application
		{
				List<Addr>		addrs_ = new List<Addr>();

				Dictionary<long,EchoProxy>	proxies_ = new Dictionary<long, EchoProxy>();

				Dictionary<Session,SessionServlet>	servlets_ = new Dictionary<Session, SessionServlet>();

				public Program(string addrs) : base("example", false)
				{
						foreach(string addr in addrs.Split(','))
						{
								addrs_.Add(new Addr(addr));
						}
				}

				public override void Init()
				{
						// Only command results go to standard output; the test of this program
						// reads "pong" there and reads log lines such as "[Info]:stop!" from
						// standard error.
						LogSystemBase.OnOutput = (sender, type, msg) => Console.Error.WriteLine(msg);
						System.Instance.RegisterProxyFactory("Echo", new EchoProxyFactory());
						new EchoServlet(true, 2, "client");
				}

				// ping | say ID TEXT | local TEXT | quit
				public override void HandleCommand(string cmd)
				{
						// A null line counts as quit. "say 3 hi there" splits into "say" and "3 hi
						// there"; with two spaces after say, the id is parsed from an empty
						// string, the parse fails and the help text is printed.
						string[] words = (cmd == null ? "quit" : cmd.Trim()).Split(' ', 2);
						string rest = words.Length > 1 ? words[1] : "";
						long id;
						if(words[0] == "quit")
						{
								Stop();
						}
						else if(words[0] == "ping")
						{
								EchoProxy proxy = Remote(1);
								proxy.Ping(() => Answered(proxy, "pong"), Show);
						}
						else if(words[0] == "say" && long.TryParse(rest.Split(' ')[0], out id))
						{
								string[] args = rest.Split(' ', 2);
								EchoProxy proxy = Remote(id);
								proxy.Say(args.Length > 1 ? args[1] : "", answer => Answered(proxy, answer), Show);
						}
						else if(words[0] == "local")
						{
								((EchoProxy)System.Instance.GetEndport().GetFixedProxy(2)).Say(rest, Console.WriteLine, Show);
						}
						else if(words[0].Length != 0)
						{
								Console.WriteLine("commands: ping | say ID TEXT | local TEXT | quit");
						}
				}

				EchoProxy Remote(long id)
				{
						if(!proxies_.ContainsKey(id))
						{
								proxies_[id] = (EchoProxy)System.Instance.CreateProxy("Echo", id, addrs_);
						}
						return proxies_[id];
				}

				// 答复所在的会话还没有绑定SessionServlet时绑定一个
				void Answered(EchoProxy proxy, string answer)
				{
						Console.WriteLine(answer);
						Session session = proxy.GetSession();
						SessionServlet servlet;
						// Also rebinds when the recorded servlet no longer reports this session as
						// its own.
						if(!servlets_.TryGetValue(session, out servlet) || servlet.GetSession() != session)
						{
								servlets_[session] = new ClientSessionServlet();
								System.Instance.GetEndport().BindSession(session, servlets_[session]);
						}
				}

				static void Show(runtime_exception e)
				{
						Console.WriteLine(e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e));
				}

				public static void Main(string[] args)
				{
						Program app = new Program(args.Length > 0 ? args[0] : "127.0.0.1:9000");
						if(app.Start())
								app.Run();
				}
		} // endof class Program
} // endof namespace
