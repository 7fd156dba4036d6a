/*
 * Checks what LogSystem hands to the OnOutput delegate: an Error whose argument is a
 * runtime_exception arrives prefixed with that exception's JSON, and an Info text containing
 * braces arrives unformatted, each with its sender type and level.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace jalberio.tests
{
	public class LogTests
	{
		// Error的参数里有runtime_exception时，消息前面加上它的JSON
		[Fact]
		public void ErrorIsPrefixedWithTheExceptionJson()
		{
			List<Tuple<Type, Log_Type, string>> collected = new List<Tuple<Type, Log_Type, string>>();
			LogSystemOutputDelegation old = LogSystemBase.OnOutput;
			LogSystemBase.OnOutput = (sender, type, msg) => { lock (collected) collected.Add(Tuple.Create(sender, type, msg)); };
			ExceptionObjectNotExist e = new ExceptionObjectNotExist(7);
			LogSystem<SystemLog>.Error("call failed {0}", e);
			LogSystem<SystemLog>.Info("{not a format}");
			// Restored before the asserts, so a failing assert cannot leave the collector
			// installed.
			LogSystemBase.OnOutput = old;

			string json = Serializer.ToJson(e.GetType(), e);
			lock (collected)
			{
				Assert.Contains(collected, c => c.Item1 == typeof(SystemLog) && c.Item2 == Log_Type.LT_Error && c.Item3.StartsWith(json + ":[Error]:call failed"));
				Assert.Contains(Tuple.Create(typeof(SystemLog), Log_Type.LT_Info, "[Info]:{not a format}"), collected);
			}
		}
	}
}
