/*
 * Holds a remote method's name, numeric id, one-way flag and timeout, which defaults to 10000,
 * with plain accessors for each.
 */
namespace jalberio
{
    // 方法调用信息
    public class Method
    {
        public string _method_name; 
		public int _time_out;
		public ushort _method_id;
		public bool _oneway;
		public Method(string method_name, ushort method_id, bool oneway, int time_out = 10000)
		{
			_method_name = method_name;
			_method_id = method_id;
			_oneway = oneway;
			_time_out = time_out;
		}

		public ushort MethodId()
		{
			return _method_id;
		}

		/// <summary>
		/// With an argument this overload sets the flag; the parameterless overload below reads it.
		/// </summary>
		public void OneWay(bool oneway)
		{
			_oneway = oneway;
		}

		public bool OneWay()
		{
			return _oneway;
		}

		public void SetTimeout(int timeout)
		{
			_time_out = timeout;
		}

		public int Timeout()
		{
			return _time_out;
		}

		public string Name()
		{
			return _method_name;
		}
	}
}
