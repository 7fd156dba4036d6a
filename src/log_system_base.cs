/*
 * Static logging that adds a level prefix to each message and hands it, with typeof(T) as the
 * sender and a level, to one shared output delegate. When no handler is attached, messages are
 * dropped.
 */
using System;

namespace jalberio
{
	public class LogSystemBase
    {
		/// <summary>
		/// A static field on the non-generic base, so every LogSystem&lt;T&gt; channel shares this
		/// one handler.
		/// </summary>
		public static LogSystemOutputDelegation OnOutput;

		protected static void Output(Type sender , Log_Type type, string msg)
		{
			if (OnOutput!= null )
			{
				OnOutput(sender,type,msg);
			}
		}
    }

	public class LogSystem<T> : LogSystemBase
	{
		public static void Debug(string format, params object[] args)
		{
			// string.Format runs only when there are args, so a message with no args keeps literal
			// braces: Debug("a{b}") outputs "[Debug]:a{b}".
			string msg = args.Length == 0 ? "[Debug]:" + format : string.Format("[Debug]:" + format, args);
			Output(typeof(T), Log_Type.LT_Debug, msg);
		}
		public static void Info(string format, params object[] args)
		{
			string msg = args.Length == 0 ? "[Info]:" + format : string.Format("[Info]:" + format, args);
			Output(typeof(T), Log_Type.LT_Info, msg);
		}
		public static void Warn(string format, params object[] args)
		{
			string msg = args.Length == 0 ? "[Warn]:" + format : string.Format("[Warn]:" + format, args);
			Output(typeof(T), Log_Type.LT_Warn, msg);
		}

		public static void Error(string format, params object[] args)
		{
			// For each runtime_exception argument, Error also adds its JSON in front of the
			// message. Later arguments end up leftmost: args (e1, e2) give
			// json(e2):json(e1):[Error]:...
			string msg = args.Length == 0 ? "[Error]:" + format : string.Format("[Error]:" + format, args);
			if (args!=null  && args.Length!=0)
			for (int i = 0;i<args.Length ; ++i)
			{
				if (args[i] != null && typeof(runtime_exception).IsAssignableFrom(args[i].GetType()))
				{
					msg = Serializer.ToJson(args[i].GetType(), args[i]) + ":" + msg;
				}
			}
			Output(typeof(T), Log_Type.LT_Error, msg);
		}

		/// <summary>
		/// Formats and outputs only when check is false.
		/// </summary>
		public static void Assert(bool check, string format, params object[] args)
		{
			if (!check)
			{
				string msg = args.Length == 0 ? "[Assert]:" + format : string.Format("[Assert]:" + format, args);
				Output(typeof(T), Log_Type.LT_Assert, msg);
			}
		}
	}
}
