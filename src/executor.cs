/*
 * Runs an incoming request against the servlet registered under its object id and sends back a
 * response. Dispatch sets the thread's current connection and session on ObjectProxy, binds the
 * request's endport, connection and session onto the servlet, and runs the method. It then turns
 * any exception into a result code plus a serialized payload. Afterwards it clears that state and
 * sends the response unless the request is one-way. ThreadExecutor overrides Execute to post
 * Dispatch to an IOService; the base Execute does nothing.
 */
using System;

namespace jalberio
{
	public class Executor
	{
		private Endport endport_;

		public  Executor(Endport endport)
		{
			endport_ = endport;
		}

		public virtual void Init()									{ }
		public virtual void Execute(Request req)						{ }
		public virtual void Teardown()								{ }

		public void Dispatch(Request req)
		{
			// The response copies the request's call id and session so the caller can match it.
			// Result 0 is only a placeholder until an outcome is set.
			Response response = new Response();
			response.buff = new NetBuffer(Protocal.DEFAULT_BUFFER_LENGTH);
			
			response.header.call_id = req.header.call_id;
			response.header.session = req.header.session;
			response.header.result = 0;
			response.session = req.session;

			// Code that runs during processing can read the current connection and session id from
			// here. Both are reset to null and 0 after the request, whether or not a servlet was
			// found.
			ObjectProxy.SetCurrentConn(req.conn);
			ObjectProxy.SetCurrentSessionId(req.header.GetSession());

			NetInStream ins = new NetInStream(req.buff);
			NetOutStream os = new NetOutStream(response.buff);

			Servlet servlet = endport_.FindServlet(req.header.obj_id);
			
			if (servlet != null)
			{
				// The servlet instance is shared between requests, so these fields are bound for
				// this request only and cleared after the try block.
				servlet.endport_ = endport_;
				servlet.conn_ = req.conn;
				servlet.session_ = req.session;

				if (req.session != null)
				{
					System.Instance.SetCurrentRemoteAddr(req.session.GetRemoteAddr());
				}

				try
				{
					// A method id of 0 skips processing but is still answered with RESPONSE_OK.
					if (req.header.method_id != 0)
					{
						Process(servlet, req, ins, os);
					}
					response.header.result = (int)Call.ResponseCode.RESPONSE_OK;
				}
				catch (InternerErrorException e)
				{
					response.header.result = (int)Call.ResponseCode.RESPONSE_ERROR;
					os.Write(Hash.hash64(e.GetType().Name));
					Serializer.Save(os, -1, e.GetType(), e);
					SystemLog.Error("Executor.Dispatch exception: InternerErrorException: " + Serializer.ToJson(e.GetType(), e));
				}
				catch (ExceptionOperationNotExist e)
				{
					response.header.result = (int)Call.ResponseCode.RESPONSE_ERROR;
					os.Write(Hash.hash64(e.GetType().Name));
					Serializer.Save(os, -1, e.GetType(), e);
					SystemLog.Error("Executor.Dispatch exception: ExceptionOperationNotExist:" + Serializer.ToJson(e.GetType(), e));
				}
				catch (ExceptionStackOverflow e)
				{
					response.header.result = (int)Call.ResponseCode.RESPONSE_ERROR;
					os.Write(Hash.hash64(e.GetType().Name));
					Serializer.Save(os, -1, e.GetType(), e);
					SystemLog.Error("Executor.Dispatch exception: ExceptionStackOverflow:" + Serializer.ToJson(e.GetType(), e));
				}
				catch (ExceptionOutOfResources e)
				{
					response.header.result = (int)Call.ResponseCode.RESPONSE_ERROR;
					os.Write(Hash.hash64(e.GetType().Name));
					Serializer.Save(os, -1, e.GetType(), e);
					SystemLog.Error("Executor.Dispatch exception: ExceptionOutOfResources:" + Serializer.ToJson(e.GetType(), e));
				}
				catch (ExceptionStreamError e)
				{
					response.header.result = (int)Call.ResponseCode.RESPONSE_ERROR;
					os.Write(Hash.hash64(e.GetType().Name));
					Serializer.Save(os, -1, e.GetType(), e);
					SystemLog.Error("Executor.Dispatch exception: ExceptionStreamError:" + Serializer.ToJson(e.GetType(), e));
				}
				catch (system_exception e)
				{
					response.header.result = (int)Call.ResponseCode.RESPONSE_ERROR;
					os.Write(Hash.hash64(e.GetType().Name));
					Serializer.Save(os, -1, e.GetType(), e);
					SystemLog.Debug("Executor.Dispatch exception: " + e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e));
				}
				catch (user_exception e)
				{
					response.header.result = (int)Call.ResponseCode.RESPONSE_EXCEPTION;
					os.Write(Hash.hash64(e.GetType().Name));
					Serializer.Save(os, -1, e.GetType(), e);
					SystemLog.Debug("Executor.Dispatch exception: " + e.GetType().Name + ":" + Serializer.ToJson(e.GetType(), e));
				}
				catch (Exception e)
				{
					// Any other exception is wrapped, with its ToString text, so the payload names
					// InternerErrorException and not the raw .NET type.
					InternerErrorException interner_err = new InternerErrorException(e.ToString());
					response.header.result = (int)Call.ResponseCode.RESPONSE_ERROR;
					os.Write(Hash.hash64(interner_err.GetType().Name));
					Serializer.Save(os, -1, interner_err.GetType(), interner_err);
					SystemLog.Error("unknown exception: {0}",e);
				}

				servlet.endport_ = null;
				servlet.conn_ = null;
				servlet.session_ = null;

				System.Instance.SetCurrentRemoteAddr("");
			}
			else
			{
				// When no servlet is found, the reply still goes out, carrying
				// ExceptionObjectNotExist and RESPONSE_ERROR.
				ExceptionObjectNotExist e = new ExceptionObjectNotExist(req.header.obj_id);
				response.header.result = (int)Call.ResponseCode.RESPONSE_ERROR;
				os.Write(Hash.hash64(e.GetType().Name));
				Serializer.Save(os, -1, e.GetType(), e);
				SystemLog.Warn("object not exist:" + req.header.obj_id);
			}

			ObjectProxy.SetCurrentConn(null);
			ObjectProxy.SetCurrentSessionId(0);

			// One-way requests are still processed, but no reply is sent.
			if (!req.header.TestFlag(RequestHeader.Flag.FLAG_ONEWAY))
			{
				req.conn.Send(response);
			}
		}

		private void Process(Servlet servlet, Request req, NetInStream ins, NetOutStream os)
		{
			servlet.Process(ins, os, req.header.method_id, req.header.service_type);
		}
	}

	public class ThreadExecutor : Executor
	{
		IOService io_service_;
		public  ThreadExecutor(Endport endport, IOService io_service) : base(endport) 
		{ 
			io_service_ = io_service;
		}

		public override void Execute(Request req) 
		{
			// Dispatch runs on the io_service's thread instead of the caller's; the lambda ignores
			// its parameter.
			io_service_.Post(s=>Dispatch(req)); 
		}
			
	}
}
