using System;

namespace jalberio
{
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
				
				public override string message(int code)
				{
						return "";
				}
		}
		
		
		public class error_code
		{
				[ProtoMember(1, false, false)]
				public int		value_;
				
				error_category	cat_;
				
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
				[ProtoMember(1, false, false)]
				public string	what_="";

				[ProtoMember(2, false, false)]
				public string	file_="";

				[ProtoMember(3, false, false)]
				public int	line_;
				
				[ProtoMember(4, false, false)]
				public error_code	error_code_;

				public runtime_exception()
				{	error_code_ = new error_code(); }
				
				public runtime_exception(error_code error)
				{	error_code_ = error; }
				
				public runtime_exception(error_code error , string msg )
				{	
						this.error_code_ = error;
						this.what_ = msg;
				}

				public error_code code()
				{ return error_code_; }
				

		} // endof class runtime_exception 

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


		public class local_exception : system_exception
		{
				public local_exception()
				{}
				
				public local_exception(error_code error):
						base(error)
				{}
		} // endof class local_exception
		
		
		public class network_exception : system_exception
		{
				public network_exception()
				{}
				
				public network_exception(error_code error):
						base(error)
				{}	
		} // endof class network_exception

		public class ExceptionBadCast : local_exception
		{
				public ExceptionBadCast()
						:base( new error_code((int)LocalError.LE_BAD_CAST	, Exceptions.jalberio_category)  )
				{}	
		}

		public class Exceptions
		{
				public static  system_category jalberio_category = new system_category();
		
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
		
		
		
} // endof namespace
