/*
 * Feeds ObjectProxy.Response a hand-built Response for a pending call and checks what reaches the
 * call's onException. An exception written under the hash of its type name comes back as that type
 * with its fields. An unknown type id gives InternerErrorException under both response codes. The
 * assembly attribute runs tests one at a time, since they share System.Instance.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jalberio.tests
{
	public class RemoteExceptionTests
	{
		// 按Executor的写法写出异常，交给ObjectProxy.Response读回
		static runtime_exception Answer(uint call_id, int result, ulong type_id, runtime_exception e)
		{
			System.Instance.Init("test", false, EndportType.EndportCoroutine);
			runtime_exception caught = null;
			AsyncCall call = new AsyncCall();
			call.onException = ex => caught = ex;
			call.Id(call_id);
			// The call is registered under call_id so that Response, which carries the same id in
			// its header, finds it.
			new ObjectProxy("Test", 1).AddSendingCall(call);

			Response res = new Response();
			res.header.call_id = call_id;
			res.header.result = result;
			res.session = new SessionImp(SessionEndpointType.SEPT_loopback, new Addr());
			NetOutStream os = new NetOutStream(res.buff);
			os.Write(type_id);
			Serializer.Save(os, -1, e.GetType(), e);
			ObjectProxy.Response(res);
			return caught;
		}

		[Fact]
		public void SystemExceptionReachesCaller()
		{
			ExceptionObjectNotExist e = new ExceptionObjectNotExist(9);
			runtime_exception caught = Answer(0xFFFF0001, (int)Call.ResponseCode.RESPONSE_ERROR, Hash.hash64(e.GetType().Name), e);

			ExceptionObjectNotExist back = Assert.IsType<ExceptionObjectNotExist>(caught);
			Assert.Equal(9, back.id_);
			Assert.Equal(3, back.code().value());
		}

		[Fact]
		public void UnknownExceptionIdBecomesInternalError()
		{
			UserUnknownException e = new UserUnknownException("boom");
			runtime_exception caught = Answer(0xFFFF0002, (int)Call.ResponseCode.RESPONSE_EXCEPTION, 12345, e);

			Assert.IsType<InternerErrorException>(caught);
			Assert.IsType<InternerErrorException>(Answer(0xFFFF0003, (int)Call.ResponseCode.RESPONSE_ERROR, 12345, e));
		}
	}
}
