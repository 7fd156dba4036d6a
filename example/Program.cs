using System;
using System.Collections.Generic;

namespace jalberio.example
{
		public class Program : Application
		{
				List<Addr>		addrs_ = new List<Addr>();

				Dictionary<long,EchoProxy>	proxies_ = new Dictionary<long, EchoProxy>();

				bool			stopped_ = false;

				public Program(string addrs) : base("example", false)
				{
						foreach(string addr in addrs.Split(','))
						{
								addrs_.Add(new Addr(addr));
						}
				}

				public override void Init()
				{
						LogSystemBase.OnOutput = (sender, type, msg) => Console.Error.WriteLine(msg);
						System.Instance.RegisterProxyFactory("Echo", new EchoProxyFactory());
						new EchoServlet(true, 2, "client");
				}

				// ping | say ID TEXT | local TEXT | quit
				public override void HandleCommand(string cmd)
				{
						string[] words = (cmd == null ? "quit" : cmd.Trim()).Split(' ', 2);
						string rest = words.Length > 1 ? words[1] : "";
						if(words[0] == "quit")
						{
								if(!stopped_)
										Stop();
								stopped_ = true;
						}
						else if(words[0] == "ping")
						{
								Remote(1).Ping(() => Console.WriteLine("pong"), Show);
						}
						else if(words[0] == "say")
						{
								string[] args = rest.Split(' ', 2);
								EchoProxy proxy = Remote(long.Parse(args[0]));
								proxy.Say(args.Length > 1 ? args[1] : "", Console.WriteLine, Show);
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

				static void Show(runtime_exception e)
				{
						Console.WriteLine(e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e));
				}

				public static void Main(string[] args)
				{
						Program app = new Program(args.Length > 0 ? args[0] : "127.0.0.1:9000");
						app.Start();
						app.Run();
				}
		} // endof class Program
} // endof namespace
