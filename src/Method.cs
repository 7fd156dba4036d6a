namespace jalberio
{
    // 方法调用信息
    public class Method
    {
        public string _method_name; 
		public int _time_out;
		public ushort _method_id;
		public bool _oneway;
		#region Method Method(string,ushort,bool,int)
		public Method(string method_name, ushort method_id, bool oneway, int time_out = 10000)
		{
			_method_name = method_name;
			_method_id = method_id;
			_oneway = oneway;
			_time_out = time_out;
		}
		#endregion

		#region ushort MethodId()
		public ushort MethodId()
		{
			return _method_id;
		}
		#endregion

		#region void OneWay(bool)
		public void OneWay(bool oneway)
		{
			_oneway = oneway;
		}
		#endregion

		#region bool OneWay()
		public bool OneWay()
		{
			return _oneway;
		}
		#endregion

		#region void SetTimeout(int)
		public void SetTimeout(int timeout)
		{
			_time_out = timeout;
		}
		#endregion

		#region int Timeout()
		public int Timeout()
		{
			return _time_out;
		}
		#endregion

		#region string Name()
		public string Name()
		{
			return _method_name;
		}
		#endregion
	}
}
