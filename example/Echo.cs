// What an interface compiler gives for: interface Echo { string Say(string text); }
namespace jalberio.example
{
		/// <summary>
		/// Client side of Echo: Say packs the text as argument 0, sends it as method 1 and waits up
		/// to the method's timeout, then delivers the reply string through onSuccess or a failure
		/// through exception_callback.
		/// </summary>
		public class EchoProxy : ObjectProxy
		{
				public class SayCall : AsyncCall
				{
						public Callback<string>		onSuccess;

						public override void NotifyReady()
						{
								// The reply is read from slot 0 as a string; with no success
								// callback set, the result is dropped.
								if(onSuccess != null)
										onSuccess(Get<string>(0));
						}
				}

				public EchoProxy(long id) : base("Echo", id)
				{}

				public override string InterfaceName()
				{
						return "Echo";
				}

				public void Say(string text, Callback<string> callback, Callback<runtime_exception> exception_callback)
				{
						SayCall call = new SayCall();
						call.Init(1, false, exception_callback);
						call.onSuccess = callback;
						call.SetCount(1);
						call.Set(0, text);

						Method method = new Method("Say", 1, false, 10000);
						OutGoing(method, call);
						call.WaitTimeout(method.Timeout());
				}
		} // endof class EchoProxy

		public class EchoProxyFactory : IProxyFactory
		{
				public ObjectProxy CreateProxy(long id)
				{
						return new EchoProxy(id);
				}
		} // endof class EchoProxyFactory

		public class EchoServlet : Servlet
		{
				string		name_;

				public EchoServlet(bool reg, long id, string name) : base(reg, id)
				{
						name_ = name;
				}

				public override string InterfaceName()
				{
						return "Echo";
				}

				public override void Process(NetInStream ins, NetOutStream os, ushort method_id, byte service_type)
				{
						// Any id but 1 goes to Servlet.Process, which throws, so the reading below
						// runs only for Say.
						if(method_id != 1)
						{
								base.Process(ins, os, method_id, service_type);
						}
						ins.ReadCount();
						string text = Serializer.Load<string>(ins, 0);
						if(text.Length == 0)
						{
								throw new UserUnknownException("empty text");
						}
						// The reply starts with the servlet's name: name "srv" and text "hi" give
						// "srv: hi". Empty text throws above instead.
						Serializer.Save(os, 0, typeof(string), name_ + ": " + text);
				}
		} // endof class EchoServlet
} // endof namespace
