/*
 * Represents one outgoing remote call and the reply it waits for. Arguments go through SetCount
 * and Set into a private 48-byte buffer, and Outgoing swaps that buffer's contents with one the
 * caller supplies. When a reply arrives, Incoming stores it, marks the call ready and fires
 * NotifyReady; Get then reads fields out of it. Timeout and Exception store an exception and fire
 * NotifyException, which SyncCall records so it can be thrown later and AsyncCall passes to its
 * callback. CheckTimeout compares a tick against the deadline that WaitTimeout set.
 */
using System;

namespace jalberio
{
	public class Call
	{
		
		public enum ResponseCode
		{
			RESPONSE_OK = 1,
			RESPONSE_ERROR = 2,
			RESPONSE_EXCEPTION = 3,
		}

		/// <summary>
		/// Deadline in DateTime ticks; the default of zero means no deadline, because CheckTimeout
		/// never reports expiry while it is 0.
		/// </summary>
		public Int64	_time_out_tick;
		public UInt32	_call_id;
		public UInt16	_method_id;
		public string _service_name;
		public string _method_name;
		public bool		_ready;
		public bool		_hasexception;
		public bool		_one_way;
		protected runtime_exception _exception;
		public byte _service_type;
		
		private NetOutStream	os_;
		private NetBuffer buff_;
		/// <summary>
		/// Set and SetCount write into this buffer through os_, and Outgoing later swaps its
		/// contents out.
		/// </summary>
		private NetBuffer oos_buff_ = new NetBuffer(48);

		public virtual void NotifyReady			() {}
		public virtual void NotifyException		() {}

		public Call()
		{
			os_ = new NetOutStream(oos_buff_);
		}

		public Call(UInt16 method_id, bool one_way)
		{
			_method_id = method_id;
			_one_way = one_way;

			os_ = new NetOutStream(oos_buff_);
		}

		public void SetDebugInfo(string inf_name, string method_name)
		{
			_service_name = inf_name;
			_method_name = method_name;
		}

		public void Id(UInt32 id)
		{
			_call_id = id;
		}

		public bool Oneway			() { return _one_way; }
		public bool Ready			() { return _ready; }
		public bool Exception		() { return _hasexception; }

		public UInt32 Id			() { return _call_id; }
		public UInt16 MethodId	() { return _method_id; }

		public void SetServiceType(byte type) { _service_type = type; }

		/// <summary>
		/// Writes the count through the same stream that Set writes its fields to.
		/// </summary>
		public void SetCount(int count)
		{
			os_.WriteCount(count);
		}
		public void Set(int index, object obj)
		{
			Serializer.Save(os_, index, obj.GetType(), obj);
		}

		public T Get<T>(int index)
		{
			return (T)Get(index, typeof(T));
		}

		/// <summary>
		/// Each call starts a fresh stream over the reply, so lookups can come in any order. Each
		/// field starts with a 16-bit header holding the field index and data type. A field that
		/// does not match is skipped using its data type. Returns null when no field matches before
		/// fewer than 2 bytes remain.
		/// </summary>
		public object Get(int index, Type type)
		{
			object _obj = null;

			NetInStream ins = new NetInStream(buff_);
			while (ins.GetReadLength() >= 2)
			{
				UInt16 id = (UInt16)ins.ReadCount();

				UInt16 fi = Serializer.ParseFieldIndex(id);
				Serializer.DataType dt = Serializer.ParseDataType(id);

				if (fi == index)
				{
					Serializer.Load(ins, dt, type, ref _obj);
					break;
				}
				else
				{
					Serializer.SkipBuffer(dt, ins);
				}
			}
			return _obj;
		}

		public NetInStream GetInStream()
		{
			return new NetInStream(buff_);
		}

		public void Outgoing(NetBuffer os) { oos_buff_.Swap(os); }

		/// <summary>
		/// Uses local time, so the tick later given to CheckTimeout must also come from
		/// DateTime.Now; for example, timeout 5000 gives a deadline 5 seconds after now.
		/// </summary>
		public void WaitTimeout(int timeout)
		{
			_time_out_tick = DateTime.Now.AddMilliseconds(timeout).Ticks;
		}

		/// <summary>
		/// _ready is set before NotifyReady, so an override already sees Ready() return true.
		/// </summary>
		public void Incoming(NetBuffer buf)
		{
			buff_ = buf;
			_ready = true;
			NotifyReady();
		}

		public void Timeout()
		{
			SystemLog.Error("timeout call_id=" + _call_id + ",method_name=" + _method_name);
			// Goes through Exception so that each subclass's NotifyException handling also applies
			// to timeouts.
			Exception(new ExceptionRequestTimeout(_service_name,  _method_name));
		}

		public void Exception(runtime_exception e)
		{
			_exception = e;
			SystemLog.Debug("method_name=" + _method_name + ",exception:" + e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e));
			NotifyException();
			return;
		}

		public bool CheckTimeout(Int64 tick)
		{
			if (_time_out_tick != 0 && tick >= _time_out_tick)
			{
				return true;
			}
			return false;
		}
	}

	//同步调用
	public class SyncCall : Call
	{
		public SyncCall(UInt16 method_id) : base(method_id, false) { }

		/// <summary>
		/// Only records the failure; the caller checks Exception() and then calls ThrowException to
		/// rethrow the stored exception.
		/// </summary>
		public override void NotifyException() { _hasexception = true; }

		public void ThrowException()
		{
			throw _exception;
		}
	}

	//异步调用
	public class AsyncCall : Call
	{
		public Callback<runtime_exception> onException;

		public AsyncCall()
		{
		}

		/// <summary>
		/// Meant to follow the parameterless constructor; it does not set the call id, which comes
		/// from Id(UInt32).
		/// </summary>
		public void Init(UInt16 method_id, bool one_way, Callback<runtime_exception> exception_callback)
		{
			_method_id = method_id;
			_one_way = one_way;
			onException = exception_callback;
		}

		public override void NotifyException()
		{
			_hasexception = true;

			if (onException != null)
			{
				onException(_exception);
			}
		}
	}
	
}
