/*
 * Builds an Adder interface by hand (servlet, proxy with its own AsyncCall, and factory) and calls
 * servlet 100 through the fixed proxy from Endport.GetFixedProxy in coroutine mode. Each test goes
 * through Add, which checks that no answer exists right after the call. It then returns what the
 * success or failure callback stored during one System.Update: a sum, the UserUnknownException the
 * servlet throws, or ExceptionOperationNotExist for an unknown method id.
 */
using Xunit;

namespace jalberio.tests
{
	public class AdderServlet : Servlet
	{
		public AdderServlet(long id) : base(true, id) { }

		public override string InterfaceName() { return "Adder"; }

		public override void Process(NetInStream ins, NetOutStream os, ushort method_id, byte service_type)
		{
			// Ids other than 1 go to base.Process; UnknownMethodIsOperationNotExist expects method
			// 9 to come back as ExceptionOperationNotExist naming "Adder".
			if (method_id != 1)
				base.Process(ins, os, method_id, service_type);
			ins.ReadCount();
			int a = Serializer.Load<int>(ins, 0);
			int b = Serializer.Load<int>(ins, 1);
			if (b < 0)
				throw new UserUnknownException("negative");
			Serializer.Save(os, 0, typeof(int), a + b);
		}
	}

	public class AdderProxy : ObjectProxy
	{
		public AdderProxy(long id) : base("Adder", id) { }

		public override string InterfaceName() { return "Adder"; }

		class AddCall : AsyncCall
		{
			public Callback<int> onSuccess;
			public override void NotifyReady() { onSuccess(Get<int>(0)); }
		}

		public void Add(ushort method_id, int a, int b, Callback<int> done, Callback<runtime_exception> failed)
		{
			AddCall call = new AddCall();
			call.Init(method_id, false, failed);
			call.onSuccess = done;
			// Two arguments go in slots 0 and 1, the indices the servlet loads them from.
			call.SetCount(2);
			call.Set(0, a);
			call.Set(1, b);
			Method method = new Method("Add", method_id, false);
			OutGoing(method, call);
			call.WaitTimeout(method.Timeout());
		}
	}

	public class AdderFactory : IProxyFactory
	{
		public ObjectProxy CreateProxy(long id) { return new AdderProxy(id); }
	}

	public class LoopbackTests
	{
		static AdderProxy proxy_;

		// 经Endport.GetFixedProxy调用本地servlet，由System.Update送回结果
		static object Add(ushort method_id, int a, int b)
		{
			System.Instance.Init("test", false, EndportType.EndportCoroutine);
			// The factory, servlet 100 and proxy are created on the first call only; later tests
			// reuse the static proxy_.
			if (proxy_ == null)
			{
				System.Instance.RegisterProxyFactory("Adder", new AdderFactory());
				new AdderServlet(100);
				proxy_ = (AdderProxy)System.Instance.GetEndport().GetFixedProxy(100);
			}
			object answer = null;
			proxy_.Add(method_id, a, b, sum => answer = sum, e => answer = e);
			Assert.Null(answer);
			System.Instance.Update();
			return answer;
		}

		[Fact]
		public void LocalServletAnswers()
		{
			Assert.Equal(5, Add(1, 2, 3));
		}

		[Fact]
		public void UserExceptionReachesCaller()
		{
			UserUnknownException e = Assert.IsType<UserUnknownException>(Add(1, 1, -1));
			Assert.Equal("negative", e.what_);
		}

		[Fact]
		public void UnknownMethodIsOperationNotExist()
		{
			ExceptionOperationNotExist e = Assert.IsType<ExceptionOperationNotExist>(Add(9, 1, 1));
			Assert.Equal("Adder", e.interface_name_);
			Assert.Equal(9, e.method_id_);
		}
	}
}
