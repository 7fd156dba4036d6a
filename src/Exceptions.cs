/*
 * Defines the framework's error model: an error_code pairs an int with an error_category, and
 * runtime_exception carries that code plus a message. Its subclasses split into system errors
 * (local or network) and user errors. Each concrete exception fixes its own code in the shared
 * jalberio_category and carries any detail fields tagged with ProtoMember. Exceptions.Init
 * registers the concrete types with ProtobufFactory; System.Init calls it once behind its
 * endpoint_init_ flag.
 */
using System;

namespace jalberio
{
		/// <summary>
		/// Names an error domain and turns its codes into text.
		/// </summary>
		public abstract class error_category
		{
				public abstract string name();

				public abstract string message(int code);
		}

		public class system_category : error_category
		{
				public override string name()
				{
						return "jalberio";
				}
				
				/// <summary>
				/// Returns an empty string for every code, so callers get no text from this
				/// category.
				/// </summary>
				public override string message(int code)
				{
						return "";
				}
		}
		
		
		public class error_code
		{
				/// <summary>
				/// Only value_ is tagged; the category is a plain field.
				/// </summary>
				[ProtoMember(1, false, false)]
				public int		value_;
				
				error_category	cat_;
				
				/// <summary>
				/// Leaves value_ at 0 and cat_ null.
				/// </summary>
				public error_code()
				{}
				
				public error_code( int val , error_category cat )
				{
						value_ = val;
						cat_ = cat;
				}
				
				public error_category category()
				{
						return cat_;
				}

				public int	value()
				{
						return value_;
				}
		} // endof class error_code

		public class runtime_exception: Exception
		{
				/// <summary>
				/// what_ is kept apart from Exception.Message; no constructor here passes text to
				/// the base Exception.
				/// </summary>
				[ProtoMember(1, false, false)]
				public string	what_="";

				[ProtoMember(2, false, false)]
				public string	file_="";

				[ProtoMember(3, false, false)]
				public int	line_;
				
				[ProtoMember(4, false, false)]
				public error_code	error_code_;

				/// <summary>
				/// Starts with an error_code whose value is 0 and whose category is null.
				/// </summary>
				public runtime_exception()
				{	error_code_ = new error_code(); }
				
				public runtime_exception(error_code error)
				{	error_code_ = error; }
				
				/// <summary>
				/// The only runtime_exception constructor that sets what_.
				/// </summary>
				public runtime_exception(error_code error , string msg )
				{	
						this.error_code_ = error;
						this.what_ = msg;
				}

				/// <summary>
				/// Returns the stored object itself, so changes made to it show on the exception.
				/// </summary>
				public error_code code()
				{ return error_code_; }
				

		} // endof class runtime_exception 

		/// <summary>
		/// Groups errors raised by the framework itself; local_exception and network_exception
		/// narrow it.
		/// </summary>
		public class system_exception : runtime_exception
		{
				public system_exception()
				{}
				
				public system_exception(error_code error):
						base(error)
				{}
				
				public system_exception(error_code error , string msg)
						:base(error,msg)
				{}
		} // endof class system_exception

		/// <summary>
		/// Groups errors from application code; UserUnknownException is the only one defined here.
		/// </summary>
		public class user_exception : runtime_exception
		{
				public user_exception()
				{}
				
				public user_exception(error_code error):
						base(error)
				{}
				
				public user_exception(error_code error , string msg)
						:base(error,msg)
				{}				
		} // endof class user_exception


		/// <summary>
		/// No constructor takes a message, so subclasses that need one set what_ directly.
		/// </summary>
		public class local_exception : system_exception
		{
				public local_exception()
				{}
				
				public local_exception(error_code error):
						base(error)
				{}
		} // endof class local_exception
		
		
		/// <summary>
		/// Base for the address in use, abort, refuse, stream error and unreachable destination
		/// exceptions.
		/// </summary>
		public class network_exception : system_exception
		{
				public network_exception()
				{}
				
				public network_exception(error_code error):
						base(error)
				{}	
		} // endof class network_exception

		/// <summary>
		/// Its code comes from LocalError.LE_BAD_CAST instead of a literal like the others.
		/// </summary>
		public class ExceptionBadCast : local_exception
		{
				public ExceptionBadCast()
						:base( new error_code((int)LocalError.LE_BAD_CAST	, Exceptions.jalberio_category)  )
				{}	
		}

		public class Exceptions
		{
				/// <summary>
				/// One shared category instance, so every exception here points at the same object.
				/// </summary>
				public static  system_category jalberio_category = new system_category();
		
				/// <summary>
				/// Each call registers all listed types again; System.Init reaches this only once
				/// through its endpoint_init_ flag.
				/// </summary>
				public static void Init()
				{
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionBadCast));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionFactoryNotFound));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionProtobufFactoryNotFound));					
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionFactoryAlreadyRegistered));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionProtobufFactoryAlreadyRegistered));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionObjectIdInUse));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionObjectNotExist));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionStackOverflow));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionOutOfResources));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionAddrInUse));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionConnectionAbort));					
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionConnectionRefuse));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionStreamError));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionDestUnreachable));
						ProtobufFactory.Instance.RegisterFactory(typeof(ExceptionOperationNotExist));
						ProtobufFactory.Instance.RegisterFactory(typeof(InternerErrorException));
						ProtobufFactory.Instance.RegisterFactory(typeof(UserUnknownException));
				}

		} // end of class Exceptions
		
		
		
	/**
	 * 服务对象内部异常
	 */
	public class ExceptionFactoryNotFound  : local_exception
	{
		[ProtoMember(1)]
		public string interface_name_ = "";

		/// <summary>
		/// Both constructors use code 10; only the second fills interface_name_.
		/// </summary>
		public  ExceptionFactoryNotFound ():base(new error_code(10,Exceptions.jalberio_category)){}

		public  ExceptionFactoryNotFound (string interface_name):base(new error_code(10,Exceptions.jalberio_category))
		{
			interface_name_ = interface_name;
		}
	}
	public class ExceptionProtobufFactoryNotFound  : local_exception
	{
		[ProtoMember(1)]
		public ulong protobuf_type;

		/// <summary>
		/// Code 11; protobuf_type stays 0 with the parameterless constructor.
		/// </summary>
		public  ExceptionProtobufFactoryNotFound():base(new error_code(11,Exceptions.jalberio_category)){}

		public  ExceptionProtobufFactoryNotFound(ulong type):base(new error_code(11,Exceptions.jalberio_category))
		{
			protobuf_type = type;
		}
	}

	public class ExceptionFactoryAlreadyRegistered  : local_exception
	{
		[ProtoMember(1)]
		public string interface_name_ = "";

		/// <summary>
		/// Code 13; interface_name_ stays empty unless it is given.
		/// </summary>
		public  ExceptionFactoryAlreadyRegistered ():base(new error_code(13,Exceptions.jalberio_category)){}
		
		public  ExceptionFactoryAlreadyRegistered (string interface_name):base(new error_code(13,Exceptions.jalberio_category))
		{
			interface_name_ = interface_name;
		}
	}

	public class ExceptionProtobufFactoryAlreadyRegistered  : local_exception
	{
		[ProtoMember(1)]
		public string interface_name_ = "";

		/// <summary>
		/// Code 14, with the same shape as ExceptionFactoryAlreadyRegistered.
		/// </summary>
		public  ExceptionProtobufFactoryAlreadyRegistered():base(new error_code(14,Exceptions.jalberio_category)){}

		public  ExceptionProtobufFactoryAlreadyRegistered(string interface_name):base(new error_code(14,Exceptions.jalberio_category))
		{
			interface_name_ = interface_name;
		}
	}


	public class ExceptionObjectIdInUse  : system_exception
	{
		[ProtoMember(1)]
		public long id_;

		/// <summary>
		/// Code 2, a system_exception rather than a local one; Endport.Bind throws it when an id
		/// already has a servlet.
		/// </summary>
		public  ExceptionObjectIdInUse():base(new error_code(2,Exceptions.jalberio_category)){}

		public  ExceptionObjectIdInUse(long id):base(new error_code(2,Exceptions.jalberio_category))
		{
			id_ = id;
		}
	}

	public class ExceptionObjectNotExist  : system_exception
	{
		[ProtoMember(1)]
		public long id_;

		/// <summary>
		/// Code 3; Endport.GetFixedProxy throws it for an id with no servlet.
		/// </summary>
		public  ExceptionObjectNotExist () : base(new error_code(3,Exceptions.jalberio_category)){}

		public  ExceptionObjectNotExist (long id) : base(new error_code(3,Exceptions.jalberio_category))
		{
			id_ = id;
		}
	}

	public class ExceptionStackOverflow  : local_exception
	{
		[ProtoMember(1)]
		public long id_;
		[ProtoMember(2)]
		public Int32 method_id_;

		public  ExceptionStackOverflow ():base(new error_code(16,Exceptions.jalberio_category)){}

		/// <summary>
		/// Code 16; records both the object id and the method id.
		/// </summary>
		public  ExceptionStackOverflow (long id,Int32 method_id):base(new error_code(16,Exceptions.jalberio_category))
		{
			id_ = id;
			method_id_ = method_id;
		}
	}

	public class ExceptionOutOfResources  : system_exception
	{
		/// <summary>
		/// Code 5 and no detail fields.
		/// </summary>
		public  ExceptionOutOfResources():base(new error_code(5,Exceptions.jalberio_category)){}
	}

	public class ExceptionAddrInUse  : network_exception
	{
		[ProtoMember(1)]
		public UInt16 port_;

		public  ExceptionAddrInUse():base(new error_code(17,Exceptions.jalberio_category)){}

		/// <summary>
		/// Code 17; only the port is recorded, not the ip.
		/// </summary>
		public  ExceptionAddrInUse(UInt16 port):base(new error_code(17,Exceptions.jalberio_category))
		{
			port_ = port;
		}
	}

	public class ExceptionConnectionAbort  : network_exception
	{
		public  ExceptionConnectionAbort():base(new error_code(18,Exceptions.jalberio_category)){}
	}

	public class ExceptionConnectionRefuse  : network_exception
	{
		public  ExceptionConnectionRefuse():base(new error_code(19,Exceptions.jalberio_category)){}

		/// <summary>
		/// network_exception has no message constructor, so the text goes straight into what_ after
		/// the base sets code 19.
		/// </summary>
		public  ExceptionConnectionRefuse(string message):base(new error_code(19,Exceptions.jalberio_category))
		{
			what_ = message;
		}
	}

	public class ExceptionStreamError  : network_exception
	{
		public  ExceptionStreamError():base(new error_code(8,Exceptions.jalberio_category))
		{}

		/// <summary>
		/// Sets what_ the same way as ExceptionConnectionRefuse, with code 8.
		/// </summary>
		public  ExceptionStreamError(string message,object witch):base(new error_code(8,Exceptions.jalberio_category))
		{
			what_ = message;
		}
	}

	public class ExceptionDestUnreachable : network_exception
	{
		[ProtoMember(1)]
		public int code_;

		public  ExceptionDestUnreachable() : base(new error_code(1,Exceptions.jalberio_category))
		{
		
		}

		/// <summary>
		/// Code 1; code_ is an extra int detail separate from the error_code value.
		/// </summary>
		public  ExceptionDestUnreachable(int code) : base(new error_code(1,Exceptions.jalberio_category))
		{
			code_ = code;
		}
	}

	public class ExceptionOperationNotExist  : system_exception
	{
		[ProtoMember(1)]
		public string interface_name_ = "";
		[ProtoMember(2)]
		public Int32 method_id_;

		public  ExceptionOperationNotExist():base(new error_code(4,Exceptions.jalberio_category)){}

		/// <summary>
		/// Code 4, identifying the operation by interface name and numeric method id.
		/// </summary>
		public  ExceptionOperationNotExist(string interface_name,Int32 method_id):base(new error_code(4,Exceptions.jalberio_category))
		{
			interface_name_=interface_name;
			method_id_=method_id;
		}
	}

	public class ExceptionRequestTimeout  : system_exception
	{
		[ProtoMember(1)]
		public string interface_name_ = "";
		[ProtoMember(2)]
		public string method_name_ = "";

		public  ExceptionRequestTimeout():base(new error_code(6,Exceptions.jalberio_category)){}


		/// <summary>
		/// Code 6; unlike ExceptionOperationNotExist, it names the method by string.
		/// </summary>
		public  ExceptionRequestTimeout(string interface_name,string method_name):base(new error_code(6,Exceptions.jalberio_category))
		{
			interface_name_= interface_name;
			method_name_ = method_name;
		}
	}

	public class InternerErrorException : system_exception
	{
		public  InternerErrorException():base(new error_code(7,Exceptions.jalberio_category)){}

		/// <summary>
		/// Code 7; as a system_exception it can pass msg to the base, which stores it in what_.
		/// </summary>
		public  InternerErrorException(string msg):base(new error_code(7,Exceptions.jalberio_category),msg){}
	}

	public class UserUnknownException : user_exception
	{
		public  UserUnknownException():base(new error_code(20,Exceptions.jalberio_category)){}

		/// <summary>
		/// Code 20, with the message stored in what_ through user_exception.
		/// </summary>
		public  UserUnknownException(string msg):base(new error_code(20,Exceptions.jalberio_category),msg){}
	}
} // endof namespace
