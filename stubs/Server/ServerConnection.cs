// Part of the stand-in for the jalberio server (see Server.cs): one connection that the server accepted.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace jalberio.server
{
		public class ServerConnection : NetConnection
		{
				Socket				socket_;
				Server				server_;
				volatile int		seed_ = 0;
				bool				established_ = false;
				string				challenge_ = Guid.NewGuid().ToString("N");

				public ServerConnection(Socket socket, Server server) : base(null, System.Instance.GetEndport())
				{
						socket_ = socket;
						server_ = server;
						remoteAddr = socket.RemoteEndPoint.ToString();
				}

				public override bool IsEstablished()
				{
						return established_;
				}

				public override ConnectionType GetConnectionType()
				{
						return ConnectionType.CT_incoming;
				}

				public override void Close()
				{
						socket_.Close();
				}

				public override void Send(NetPacket p)
				{
						Transmit(p, seed_);
				}

				public override void Send(Request req)
				{
						NetPacket p = Numbered(Protocal.MSG_ID_REQUEST, req.header.session);
						if(p != null)
						{
								req.encode(new NetOutStream(p.bodyBuffer));
								Send(p);
						}
				}

				public override void Send(Response res)
				{
						NetPacket p = Numbered(Protocal.MSG_ID_RESPONSE, res.header.session);
						if(p != null)
						{
								res.encode(new NetOutStream(p.bodyBuffer));
								Send(p);
						}
				}

				// 会话上发出的包从1开始编号
				NetPacket Numbered(int msg_id, int session_id)
				{
						SessionImp session = GetSession(session_id);
						if(session == null)
						{
								LogSystem<NetLog>.Error("send: session not found " + session_id);
								return null;
						}
						NetPacket p = new NetPacket();
						p.msgId = msg_id;
						p.seq = session.GetNextOutgoingSeq();
						return p;
				}

				void Transmit(NetPacket p, int seed)
				{
						lock(socket_)
						{
								p.encode(seed);
								try
								{
										socket_.Send(p.headBuffer.buffer, 16, SocketFlags.None);
										socket_.Send(p.bodyBuffer.buffer, p.payloadLength, SocketFlags.None);
								}
								catch(Exception e)
								{
										LogSystem<NetLog>.Info("send to " + remoteAddr + " failed: " + e.Message);
								}
						}
				}

				public void Start()
				{
						new Thread(Receive) { IsBackground = true }.Start();
						NetPacket p = new NetPacket();
						p.msgId = Protocal.MSG_ID_HANDSHAKE_REQUEST;
						new NetOutStream(p.bodyBuffer).Write(challenge_);
						Send(p);
				}

				void ReadFull(NetBuffer buf, int size)
				{
						while(buf.length < size)
						{
								int read = socket_.Receive(buf.buffer, buf.length, size - buf.length, SocketFlags.None);
								if(read == 0)
										throw new SocketException((int)SocketError.ConnectionReset);
								buf.length += read;
						}
				}

				void Receive()
				{
						try
						{
								while(true)
								{
										NetPacket p = new NetPacket();
										ReadFull(p.headBuffer, 16);
										if(!p.decodeHeader())
												break;
										p.bodyBuffer.Resize(p.payloadLength);
										ReadFull(p.bodyBuffer, p.payloadLength);
										p.decode(seed_);
										System.Instance.Post(s => Handle(p));
								}
						}
						catch(Exception)
						{
						}
						Close();
						System.Instance.Post(s => System.Instance.GetSessionManager().InvokeSessionDestroy(this, true));
				}

				void Handle(NetPacket p)
				{
						NetInStream ins = new NetInStream(p.bodyBuffer);
						NetPacket answer = new NetPacket();
						NetOutStream os = new NetOutStream(answer.bodyBuffer);
						int zero, session_id;
						long obj_id;
						string token;
						if(p.msgId == Protocal.MSG_ID_HANDSHAKE_RESPONSE)
						{
								string challenge_answer;
								ins.Read(out zero);
								ins.Read(out challenge_answer);
								if(challenge_answer != CryptUtil.Challenge(challenge_))
								{
										LogSystem<NetLog>.Error("wrong handshake answer from " + remoteAddr);
										Close();
										return;
								}
								int seed = new Random().Next(1, int.MaxValue);
								answer.msgId = Protocal.MSG_ID_HANDSHAKE_COMPLETE;
								os.Write(seed);
								int old_seed = seed_;
								seed_ = seed;
								established_ = true;
								Transmit(answer, old_seed);
						}
						else if(p.msgId == Protocal.MSG_ID_CREATE_TUNNEL_REQ)
						{
								ins.Read(out zero);
								ins.Read(out obj_id);
								session_id = server_.NextSessionId();
								SessionImp session = new SessionImp(SessionEndpointType.SEPT_incoming, this, session_id, Guid.NewGuid().ToString("N"));
								session.SetRemoteAddr(remoteAddr);
								System.Instance.GetSessionManager().AddSession(session);
								RegisterSession(session);
								Console.WriteLine("session " + session_id);

								answer.msgId = Protocal.MSG_ID_CREATE_TUNNEL_RET;
								os.Write((int)InternalMsgConst.EC_Success);
								os.Write(obj_id);
								os.Write(session_id);
								os.Write(session.GetAccesstoken());
								server_.addr_.Write(os);
								os.Write(Dns.GetHostName());
								os.Write(1);
								server_.addr_.Write(os);
								Send(answer);
						}
						else if(p.msgId == Protocal.MSG_ID_REBUILD_TUNNEL_REQ)
						{
								ins.Read(out zero);
								ins.Read(out obj_id);
								ins.Read(out session_id);
								ins.Read(out token);
								SessionImp session = System.Instance.GetSessionManager().GetIncomingSession(session_id);
								bool found = session != null && session.GetAccesstoken() == token;
								if(found)
								{
										if(session.GetConnection() != null)
												session.GetConnection().RemoveSession(session_id);
										session.SetConnection(this);
										session.SetEstablished(true);
										session.ResetSeq();
										RegisterSession(session);
								}

								answer.msgId = Protocal.MSG_ID_REBUILD_TUNNEL_RET;
								os.Write(found ? (int)InternalMsgConst.EC_Success : (int)InternalMsgConst.EC_Fail);
								os.Write(obj_id);
								os.Write(session_id);
								os.Write(session_id);
								server_.addr_.Write(os);
								Send(answer);
						}
						else if(p.msgId == Protocal.MSG_ID_REQUEST)
						{
								Request req = new Request();
								req.decode(ins);
								req.conn = this;
								req.session = GetSession(req.header.session);
								if(req.session != null)
										System.Instance.GetEndport().Incoming(req);
						}
						else if(p.msgId == Protocal.MSG_ID_RESPONSE)
						{
								Response res = new Response();
								res.decode(ins);
								res.conn = this;
								res.session = GetSession(res.header.session);
								ObjectProxy.Response(res);
						}
						else if(p.msgId == Protocal.MSG_ID_HEARTBEAT)
						{
								ins.Read(out session_id);
								SessionImp session = GetSession(session_id);
								if(session != null)
								{
										session.OnHeartbeat();
										answer.msgId = Protocal.MSG_ID_HEARTBEAT;
										os.Write(session_id);
										Send(answer);
								}
						}
						else if(p.msgId == Protocal.MSG_ID_CLOSE_TUNNEL)
						{
								ins.Read(out session_id);
								ins.Read(out token);
								SessionImp session = GetSession(session_id);
								if(session != null && session.GetAccesstoken() == token)
										session.InvokeDestroy(false);
								Close();
						}
						else
						{
								LogSystem<NetLog>.Error("unknown message received:" + p.msgId);
						}
				}
		} // endof class ServerConnection
} // endof namespace
