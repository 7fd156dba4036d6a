/*
 * Implements an outgoing TCP connection that opens with a timeout, frames every message as a
 * 16-byte header plus a body, and runs packet handling and user callbacks through the IOService's
 * Post. Outgoing packets go into a locked queue, and only its first packet is ever being written.
 * Each completed write removes it and starts the next one. Reception is a loop: read a header,
 * read a body of the decoded length, decode it with the handshake seed, post it for handling, then
 * post the next header read. Tunnel create and rebuild replies register sessions in a
 * per-connection id table. The Request and Response paths look up sessions there for their
 * sequence counters, and all failures end in Close plus a posted callback that empties the queue.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Timers;

namespace jalberio
{
    public class NetConnection : INetConnection
    {
        /// <summary>
        /// Close replaces this with a fresh unconnected socket, so a later Connect on the same
        /// object uses a new socket rather than the closed one.
        /// </summary>
        private Socket socket = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);
        /// <summary>
        /// Packet handling, connect-success and failure callbacks are all handed to this through
        /// Post rather than run directly inside socket completion callbacks.
        /// </summary>
        private IOService ioService;
        protected Endport _endport;
        /// <summary>
        /// Outgoing queue whose first entry is the packet being written. Send_msg,
        /// OnSendMsgCompleted and both failure paths touch it under lock(pkts).
        /// </summary>
        private LinkedList<NetPacket> pkts = new LinkedList<NetPacket>();
        /// <summary>
        /// Connect timeout timer. Connect arms it, and OnConnect or OnTimeOut stop it and detach
        /// the handler.
        /// </summary>
        private global::System.Timers.Timer timer = new global::System.Timers.Timer();

        /// <summary>
        /// Maps session ids to the sessions carried by this connection. RegisterSession fills it
        /// after successful create or rebuild tunnel replies. It is used without a lock.
        /// </summary>
        private Dictionary<int, SessionImp> session_idTable = new Dictionary<int, SessionImp>();

        /// <summary>
        /// Byte count already written for the current part (header or body) of the queue's first
        /// packet. It is reset to 0 at the start of each part, and one counter is enough because
        /// only one packet is written at a time.
        /// </summary>
        private int sended;
        /// <summary>
        /// While this is true, the posted error and connect-fail callbacks return without doing
        /// anything.
        /// </summary>
        private bool removed;
        /// <summary>
        /// Connect clears this, and the first posted connect-fail callback sets it. Any later
        /// connect-fail posted for the same attempt then returns before reaching onConnectFail.
        /// </summary>
        private bool bClosed;
        /// <summary>
        /// Key passed to every NetPacket encode and decode on this connection. It is replaced by
        /// the value carried in MSG_ID_HANDSHAKE_COMPLETE.
        /// </summary>
        private int seed;
        /// <summary>
        /// Set only when MSG_ID_HANDSHAKE_COMPLETE is handled, and reported by IsEstablished.
        /// </summary>
        private bool handshake_completed;
        private string _remote_addr;

        public string remoteAddr
        {
            get { return _remote_addr; }
            set { _remote_addr = value; }
        }

        /// <summary>
        /// These delegates are invoked from callbacks posted to ioService, and each is checked for
        /// null at the moment it runs.
        /// </summary>
        public ConnectResultDelegate onConnectted { get; set; }
        public ErrorDelegte onConnectFail { get; set; }
        public ErrorDelegte onError { get; set; }

        public NetConnection(IOService service, Endport endport)
        {
            ioService = service;
            _endport = endport;
        }

        #region connection implementation

        /// <summary>
        /// A connected socket still reports false here until the server's handshake-complete packet
        /// has been processed.
        /// </summary>
        public virtual bool IsEstablished()
        {
            return handshake_completed;
        }

        public virtual ConnectionType GetConnectionType()
        {
            return ConnectionType.CT_outgoing;
        }

        public virtual string GetRemoteAddr()
        {
            return remoteAddr;
        }

        /// <summary>
        /// Starts an asynchronous connect and then arms the timeout. Whichever of OnConnect and
        /// OnTimeOut runs first stops the timer. A synchronous SocketException from BeginConnect is
        /// reported through InvokeConnectFail, and the timer is still started afterwards.
        /// </summary>
        public void Connect(string address, ushort port, int timeout)
        {
            this.bClosed = false;

            try
            {
                socket.BeginConnect(address, port, OnConnect, this);
            }
            catch (SocketException e)
            {
                InvokeConnectFail(e.SocketErrorCode);
            }

            // Timers.Timer intervals are in milliseconds, so timeout is in milliseconds too.
            timer.Interval = timeout;
            timer.Elapsed += OnTimeOut;
            timer.Start();
        }

        /// <summary>
        /// The handler detaches itself so the auto-resetting timer reports at most one timeout per
        /// Connect. InvokeConnectFail then closes the socket.
        /// </summary>
        private void OnTimeOut(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            timer.Elapsed -= OnTimeOut;

            InvokeConnectFail(SocketError.TimedOut);
        }

        /// <summary>
        /// Sends a packet whose msgId, seq and body the caller has already filled in. The handshake
        /// response is sent this way with seq 0.
        /// </summary>
        public virtual void Send(NetPacket p)
        {
            RawSend(p);
        }

        /// <summary>
        /// Wraps a request in a MSG_ID_REQUEST packet numbered from its session's outgoing
        /// sequence. A session id of 0, or one not registered on this connection, is logged and the
        /// request is dropped.
        /// </summary>
        public virtual void Send(Request req)
        {
            NetPacket p = new NetPacket();
            p.msgId = Protocal.MSG_ID_REQUEST;

            SessionImp session = GetSession(req.header.session);

            if (session == null)
            {
                LogSystem<NetLog>.Error(" send response session未找到 request[" + remoteAddr + "]:");
                return;
            }

            // The sequence number comes from the session rather than the connection, so each
            // session on a shared connection counts on its own. The receiver checks it against its
            // incoming counter.
            p.seq = session.GetNextOutgoingSeq();

            NetOutStream os = new NetOutStream(p.bodyBuffer);
            req.encode(os);

            RawSend(p);
        }

        /// <summary>
        /// Same as the request path but with MSG_ID_RESPONSE. Responses draw from the same
        /// per-session outgoing sequence as requests.
        /// </summary>
        public virtual void Send(Response res)
        {
            NetPacket p = new NetPacket();
            p.msgId = Protocal.MSG_ID_RESPONSE;

            SessionImp session = GetSession(res.header.session);
            if (session == null)
            {
                LogSystem<NetLog>.Error(" send request session未找到 request[" + remoteAddr + "]:" + res.header.session);
                return;
            }

            p.seq = session.GetNextOutgoingSeq();

            NetOutStream os = new NetOutStream(p.bodyBuffer);
            res.encode(os);

            RawSend(p);
        }

        private void RawSend(NetPacket p)
        {
            Send_msg(p);
        }

        /// <summary>
        /// Closes the socket and swaps in a new one. The send queue, session table and handshake
        /// state are left as they are. Pending asynchronous operations belong to the old socket and
        /// end with it.
        /// </summary>
        public virtual void Close()
        {
            try
            {
                LogSystem<NetLog>.Info("close socket! {0}", new global::System.Exception());
                socket.Close();
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (global::System.Exception e)
            {
                LogSystem<NetLog>.Error("socket close failed! {0}", e);
            }
        }
        #endregion

        #region private implementation
        /// <summary>
        /// Encodes the packet with the current seed before queueing. An encode failure is reported
        /// as ProtocolNotSupported, which also closes the connection.
        /// </summary>
        private void Send_msg(NetPacket p)
        {
            if (!p.encode(this.seed))
            {
                InvokeSendError(SocketError.ProtocolNotSupported);
                return;
            }
            // Writing starts only when the queue goes from empty to one entry. Otherwise a write
            // is already running, and OnSendMsgCompleted will reach this packet. Doing the check
            // inside the lock keeps two writes from starting together.
            try {
				lock (pkts) {
					pkts.AddLast (p);
					if (pkts.Count == 1) {
						SendRelocated ();
					}
				}
            }
            catch (SocketException e)
            {
                InvokeSendError(e.SocketErrorCode);
            }
        }

        /// <summary>
        /// Callers hold lock(pkts). The header is always exactly 16 bytes, and its partial writes
        /// are continued in OnSendHeadCompleted.
        /// </summary>
        private void SendRelocated()
        {
            if (pkts.Count != 0)
            {
                NetPacket p = pkts.First.Value;
                this.sended = 0;
                socket.BeginSend(p.headBuffer.buffer, 0, 16, SocketFlags.None, OnSendHeadCompleted, p);
            }
        }

        /// <summary>
        /// A new packet is made for every incoming message, so the next read never overwrites
        /// buffers of a packet still waiting in ioService.
        /// </summary>
        private void PostRecvHead()
        {
            NetPacket p = new NetPacket();
            socket.BeginReceive(p.headBuffer.buffer, 0, 16, SocketFlags.None, OnRecvHeadCompleted, p);
        }

        /// <summary>
        /// The timer is stopped before EndConnect so a late timeout cannot report failure after a
        /// success. Success is posted before the first header read is started.
        /// </summary>
        private void OnConnect(global::System.IAsyncResult res)
        {
            try
            {
                timer.Stop();
                timer.Elapsed -= OnTimeOut;

                socket.EndConnect(res);

                InvokeConnectSuccess();

                PostRecvHead();
            }
            catch (SocketException e)
            {
                InvokeConnectFail(e.SocketErrorCode);
            }
        }

        /// <summary>
        /// Gathers exactly 16 header bytes, then starts the body read. A read of 0 means the peer
        /// closed, and it is turned into ConnectionReset so it takes the same error path.
        /// </summary>
        private void OnRecvHeadCompleted(global::System.IAsyncResult res)
        {
            try
            {
                int read = socket.EndReceive(res);
                if (read == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);

                NetPacket pkt = res.AsyncState as NetPacket;
                pkt.headBuffer.length += read;

                // Partial header reads continue at the current offset. For example, a first read
                // of 6 bytes makes the length 6, and the next receive asks for 10 bytes at offset
                // 6.
                if (pkt.headBuffer.length < 16)
                {
                    socket.BeginReceive(pkt.headBuffer.buffer, pkt.headBuffer.length, (16 - pkt.headBuffer.length),
                        SocketFlags.None, OnRecvHeadCompleted, pkt);
                }
                else
                {
                    // A header that fails to decode ends the receive loop, because no further read
                    // is posted. It is reported through the send-error path, which closes the
                    // socket.
                    if (!pkt.decodeHeader())
                    {
                        InvokeSendError(SocketError.ProtocolNotSupported);
                        return;
                    }
                    // The body buffer is sized to the payload length taken from the decoded header
                    // before reading into it.
                    pkt.bodyBuffer.Resize(pkt.payloadLength);
                    socket.BeginReceive(pkt.bodyBuffer.buffer, 0, pkt.payloadLength, SocketFlags.None, OnRecvBodyCompleted, pkt);
                }
            }
            catch (SocketException e)
            {
                InvokeSendError(e.SocketErrorCode);
            }
        }

        /// <summary>
        /// Reads until payloadLength body bytes have arrived. For example, a payload of 100 with a
        /// first read of 60 asks for 40 more at offset 60. The body is then decoded with the seed
        /// and handed off.
        /// </summary>
        private void OnRecvBodyCompleted(global::System.IAsyncResult res)
        {
            try
            {
                int read = socket.EndReceive(res);
                if (read == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);

                NetPacket pkt = res.AsyncState as NetPacket;
                pkt.bodyBuffer.length += read;

                if (pkt.bodyBuffer.length < pkt.payloadLength)
                {
                    socket.BeginReceive(pkt.bodyBuffer.buffer, pkt.bodyBuffer.length, pkt.payloadLength - pkt.bodyBuffer.length, SocketFlags.None, OnRecvBodyCompleted, pkt);
                }
                else
                {
                    pkt.decode(seed);
                    Handle_packet_received(pkt);
                }
            }
            catch (SocketException e)
            {
                InvokeSendError(e.SocketErrorCode);
            }
        }

        /// <summary>
        /// Only queues the packet for handling, then posts the next header read right away.
        /// Reception of the next message therefore overlaps the handling of this one. Exceptions
        /// thrown by Post itself are logged, and reading still continues.
        /// </summary>
        private void Handle_packet_received(NetPacket pkt)
        {
            try
            {
                ioService.Post((s) =>
                {
                    handle_netpacket(pkt);
                });
            }
            catch (runtime_exception ex)
            {
                LogSystem<NetLog>.Error("HandlePackteReceived exception! " + ex.GetType().Name + ":" + Serializer.ToJson(ex.GetType(), ex));
            }
            catch (global::System.Exception e)
            {
                LogSystem<NetLog>.Error("HandlePackteReceived exception, {0}", e);
            }

            this.PostRecvHead();
        }

        /// <summary>
        /// Dispatches one received packet by msgId, running through ioService. Request and response
        /// bodies are tied to a registered session, and their seq must match that session's next
        /// incoming sequence. A mismatch closes the whole connection.
        /// </summary>
        private void handle_netpacket(NetPacket pkt)
        {
            try
            {
                if (pkt.msgId == Protocal.MSG_ID_REQUEST)
                {
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    Request req = new Request();
                    req.decode(stream);

                    SessionImp session = GetSession(req.header.session);
                    if (session == null)
                    {
                        LogSystem<NetLog>.Error(" session未找到 request[" + remoteAddr + "]: msg=" + pkt.msgId + " futurd_id=" + req.header.call_id + ",obj_id=" + req.header.obj_id + ",method_id=" + req.header.method_id + ",session_id=" + req.header.session);
                        return;
                    }

                    req.session = session;

                    // Ordering is enforced per session. A gap or repeat is not skipped; it closes
                    // the connection for every session on it.
                    if (pkt.seq != session.GetNextIncomingSeq())
                    {
                        LogSystem<NetLog>.Error("消息失序:" + pkt.msgId);
                        Close();
                        return;
                    }

                    LogSystem<NetLog>.Debug(" recv request:f(" + req.header.call_id + ") o(" + req.header.obj_id + ") m(" + req.header.method_id + ")");
                    this.OnRequestReceived(req);
                }
                else if (pkt.msgId == Protocal.MSG_ID_RESPONSE)
                {
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    Response res = new Response();
                    res.decode(stream);

                    SessionImp session = GetSession(res.header.session);
                    if (session == null)
                    {
                        LogSystem<NetLog>.Error(" session未找到 request[" + remoteAddr + "]: msg=" + pkt.msgId + " futurd_id=" + res.header.call_id + ",result=" + res.header.result + ",session_id=" + res.header.session);
                        return;
                    }

                    res.session = session;

                    if (pkt.seq != session.GetNextIncomingSeq())
                    {
                        LogSystem<NetLog>.Error("消息失序:" + pkt.msgId);
                        Close();
                        return;
                    }

                    LogSystem<NetLog>.Debug(" recv response:f(" + res.header.call_id + ") res(" + res.header.result + ")");
                    this.OnResponseReceived(res);
                }
                else if (pkt.msgId == Protocal.MSG_ID_HEARTBEAT)
                {
                    // The heartbeat body is just the session id. Heartbeats for unknown sessions
                    // are logged and otherwise ignored.
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    int _session_id = 0;
                    stream.Read(out _session_id);
                    LogSystem<NetLog>.Debug(" recv heartbeat[" + remoteAddr + "]: session_id=" + _session_id);

                    var session = GetSession(_session_id);
                    if (session != null)
                        session.OnHeartbeat();
                    else
                        LogSystem<NetLog>.Error("heartbeat vir session null");
                }
                else if (pkt.msgId == Protocal.MSG_ID_HANDSHAKE_REQUEST)
                {
                    // Answers the server's challenge with CryptUtil.Challenge. The reply body is
                    // an int 0 followed by the answer string, and it is encoded with whatever seed
                    // is current at this point.
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    string challenge = null;
                    stream.Read(out challenge);
                    LogSystem<NetLog>.Debug(" recv handshake_request [" + remoteAddr + "]:challenge=" + challenge);
                    string challenge_answer = CryptUtil.Challenge(challenge);

                    NetPacket response = new NetPacket();
                    response.msgId = Protocal.MSG_ID_HANDSHAKE_RESPONSE;
                    response.seq = 0;
                    NetOutStream os = new NetOutStream(response.bodyBuffer);
                    os.Write(0);
                    os.Write(challenge_answer);

                    Send(response);
                }
                else if (pkt.msgId == Protocal.MSG_ID_HANDSHAKE_COMPLETE)
                {
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    // Every encode and decode after this uses the seed received here.
                    // Establishment is then reported with object id 0 and no session.
                    stream.Read(out this.seed);
                    this.handshake_completed = true;
                    LogSystem<NetLog>.Debug(" recv handshake_complete [" + remoteAddr + "]:seed=" + this.seed);
                    SessionImp.ConnectEstablished(this, 0, null, false, null);
                }
                else if (pkt.msgId == Protocal.MSG_ID_REBUILD_TUNNEL_RET)
                {
                    // The body is read in this order: result, object id, old session id, new
                    // session id, then the service address. That order must match the sender.
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    int result = 0;
                    long obj_id = 0;
                    int old_session_id = 0;
                    int new_session_id = 0;
                    stream.Read(out result);
                    stream.Read(out obj_id);
                    stream.Read(out old_session_id);
                    stream.Read(out new_session_id);

                    Addr service_addr = new Addr();
                    service_addr.Read(stream);

                    LogSystem<NetLog>.Debug(" recv rebuild_session_ret [" + remoteAddr + "]:session_id=" + old_session_id);

                    if (result == (int)InternalMsgConst.EC_Success)
                    {
                        // On success, the old outgoing session is taken out of the manager under
                        // its address and old id. It is then given the new id, bound to this
                        // connection and marked established, its sequences are reset, and it is
                        // re-added and registered here. Registering under the new id is what lets
                        // later traffic find it.
                        SessionImp old_session = System.Instance.GetSessionManager().RemoveOutgoingSession(service_addr.ToString(), old_session_id);

                        if (old_session != null)
                        {
                            old_session.SetSessionId(new_session_id);
                            old_session.SetConnection(this);
                            old_session.SetEstablished(true);
                            old_session.ResetSeq();
                            LogSystem<NetLog>.Info("rebuild session success! id=" + old_session_id);
                            old_session.SetRemoteAddr(service_addr.ToString());

                            System.Instance.GetSessionManager().AddSession(old_session);

                            RegisterSession(old_session);
                        }
                        else
                        {
                            LogSystem<NetLog>.Error("rebuild_session_ret session not found! id=" + old_session_id);
                            SessionImp.ConnectFailed(this);
                            return;
                        }

                        SessionImp.ConnectEstablished(this, obj_id, old_session, true, null);
                    }
                    else if (result == (int)InternalMsgConst.EC_SessionExists)
                    {
                        // When the session already exists, the session found under the old id is
                        // reported as established. It is not registered in this connection's table
                        // again.
                        SessionImp session = System.Instance.GetSessionManager().GetOutgoingSession(service_addr.ToString(), old_session_id);
                        SessionImp.ConnectEstablished(this, obj_id, session, true, null);
                    }
                    else
                    {
                        LogSystem<NetLog>.Error("rebuild_session_ret failed! result=" + result);
                        SessionImp.ConnectFailed(this);
                    }
                }
                else if (pkt.msgId == Protocal.MSG_ID_CREATE_TUNNEL_RET)
                {
                    // The body is read in this order: result, object id, session id, access token,
                    // service address, host name, then a count and that many bond addresses.
                    // Everything is read before result is checked.
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    int result = 0;
                    long obj_id = 0;
                    int session_id = 0;
                    string accesstoken = null;
                    string host_name = null;
                    stream.Read(out result);
                    stream.Read(out obj_id);
                    stream.Read(out session_id);
                    stream.Read(out accesstoken);

                    Addr service_addr = new Addr();
                    service_addr.Read(stream);

                    stream.Read(out host_name);

                    List<Addr> bonds = new List<Addr>();
                    int bond_size = 0;
                    stream.Read(out bond_size);

                    for (int i = 0; i < bond_size; ++i)
                    {
                        Addr a = new Addr();
                        a.Read(stream);
                        bonds.Add(a);
                    }

                    LogSystem<NetLog>.Info(" recv create_session_ret [" + remoteAddr + "]:session_id=" + session_id + ",result=" + result);
                    if (result == (int)InternalMsgConst.EC_Success)
                    {
                        // The waiting session is found by object id, because it has no session id
                        // until this reply assigns one. If none is waiting, the connect attempt is
                        // reported as failed.
                        SessionImp session = SessionImp.GetWaitingBuildSession(obj_id);

                        if (session == null)
                        {
                            LogSystem<NetLog>.Error(remoteAddr + " create_session failed!");
                            SessionImp.ConnectFailed(this);
                            return;
                        }

                        session.SetSessionId(session_id);
                        session.SetEstablished(true);
                        session.SetAccesstoken(accesstoken);
                        session.SetRemoteAddr(service_addr.ToString());
                        session.SetRemoteHostName(host_name);

                        System.Instance.GetSessionManager().AddSession(session);

                        // After registration, requests, responses and heartbeats carrying this
                        // session id are accepted on this connection.
                        RegisterSession(session);

                        session.SetTrustable(true);
                        SessionImp.ConnectEstablished(this, obj_id, session, true, bonds);
                    }
                    else if (result == (int)InternalMsgConst.EC_SessionExists)
                    {
                        SessionImp session = System.Instance.GetSessionManager().GetOutgoingSession(service_addr.ToString(), session_id);
                        SessionImp.ConnectEstablished(this, obj_id, session, true, bonds);
                    }
                    else
                    {
                        LogSystem<NetLog>.Error("create_session_ret failed! result=" + result);
                        SessionImp.ConnectFailed(this);
                    }
                }
                else if (pkt.msgId == Protocal.MSG_ID_CLOSE_TUNNEL)
                {
                    // The session is destroyed only when both its id and access token match. The
                    // connection is closed in every case, matched or not.
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    int session_id = 0;
                    string access_token = null;
                    stream.Read(out session_id);
                    stream.Read(out access_token);
                    LogSystem<NetLog>.Debug(" recv close_session [" + remoteAddr + "]:session_id=" + session_id);
                    var session = GetSession(session_id);
                    if (session != null && session.GetAccesstoken() == access_token)
                    {
                        session.InvokeDestroy(false);
                    }
                    else
                    {
                        LogSystem<NetLog>.Error("close session session not found:" + session_id);
                    }

                    Close();
                }
                else if (pkt.msgId == Protocal.MSG_ID_SET_SESSION_ATTRIBUTE)
                {
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    int session_id = 0;
                    int attribute = 0;
                    stream.Read(out session_id);
                    stream.Read(out attribute);

                    // Only the destroy-on-closed attribute is handled. For any other attribute,
                    // the rest of the body is left unread and nothing changes.
                    if (attribute == (int)InternalMsgConst.SET_SESSION_DESTROY_ON_CLOSED)
                    {
                        bool destroy_on_close = false;
                        stream.Read(out destroy_on_close);
                        LogSystem<NetLog>.Debug(" recv set_session_attribute [" + remoteAddr + "]:session_id=" + session_id + ",attribute=" + attribute + ",destroy_on_closed=" + destroy_on_close.ToString());
                        var session = GetSession(session_id);
                        if (session != null)
                        {
                            session.SetDestroyOnClosed(destroy_on_close);
                        }
                        else
                        {
                            LogSystem<NetLog>.Error("close session session not found:" + session_id);
                        }
                    }
                }
                else if (pkt.msgId == Protocal.MSG_ID_CONNECTION_CLOSED)
                {
                    // Unlike MSG_ID_CLOSE_TUNNEL, this passes true to InvokeDestroy, checks no
                    // token, and leaves the connection open.
                    NetInStream stream = new NetInStream(pkt.bodyBuffer);
                    int session_id = 0;
                    stream.Read(out session_id);
                    LogSystem<NetLog>.Debug(" recv connection_closed [" + remoteAddr + "]:session_id=" + session_id);
                    var session = GetSession(session_id);
                    if (session != null)
                        session.InvokeDestroy(true);
                    else
                    {
                        LogSystem<NetLog>.Error("close session session not found:" + session_id);
                    }
                }
                else
                {
                    LogSystem<NetLog>.Error("unknown message received:" + pkt.msgId);
                }
            }
            catch (ExceptionStreamError ex)
            {
                LogSystem<NetLog>.Error("msg [" + pkt.msgId + "] steam error:" + ex.ToString());
                Close();
            }
            catch (global::System.Exception e)
            {
                LogSystem<NetLog>.Error("handle NetPacket failed!" + e.ToString());
            }
        }

        /// <summary>
        /// Stamps the request with this connection before handing it to the endport.
        /// </summary>
        private void OnRequestReceived(Request request)
        {
            request.conn = this;
            _endport.Incoming(request);
        }

        /// <summary>
        /// Stamps the response with this connection before passing it to ObjectProxy.
        /// </summary>
        private void OnResponseReceived(Response response)
        {
            response.conn = this;
            ObjectProxy.Response(response);
        }

        /// <summary>
        /// The success callback is posted rather than invoked, so it runs through ioService after
        /// EndConnect has returned.
        /// </summary>
        private void InvokeConnectSuccess()
        {
            global::System.Action<IOService> action = s =>
            {
                if (onConnectted != null)
                    onConnectted(this);
            };

            ioService.Post(action);
        }

        /// <summary>
        /// Finishes the 16-byte header, then writes the body from offset 0. For example, if 10
        /// bytes go out first, the next write sends 6 from offset 10.
        /// </summary>
        private void OnSendHeadCompleted(global::System.IAsyncResult res)
        {
            try
            {
                int send = socket.EndSend(res);

                NetPacket packet = res.AsyncState as NetPacket;
                this.sended += send;

                if (this.sended < 16)
                {
                    socket.BeginSend(packet.headBuffer.buffer, this.sended, 16 - this.sended, SocketFlags.None, OnSendHeadCompleted, packet);
                }
                else
                {
                    this.sended = 0;
                    socket.BeginSend(packet.bodyBuffer.buffer, 0, packet.payloadLength, SocketFlags.None, OnSendBodyCompleted, packet);
                }
            }
            catch (SocketException e)
            {
                InvokeSendError(e.SocketErrorCode);
            }
        }

        /// <summary>
        /// Writes until payloadLength body bytes are out. For example, with a payload of 200 and
        /// 120 sent, the next write sends 80 from offset 120.
        /// </summary>
        private void OnSendBodyCompleted(global::System.IAsyncResult res)
        {
            try
            {
                int send = socket.EndSend(res);
                NetPacket packet = res.AsyncState as NetPacket;

                this.sended += send;

                if (this.sended < packet.payloadLength)
                {
                    socket.BeginSend(packet.bodyBuffer.buffer, this.sended, packet.payloadLength - this.sended,
                            SocketFlags.None, OnSendBodyCompleted, packet);
                }
                else
                {
                    OnSendMsgCompleted(packet);
                }
            }
            catch (SocketException e)
            {
                InvokeSendError(e.SocketErrorCode);
            }
        }

        /// <summary>
        /// Removing the finished packet and starting the next one inside the same lock keeps
        /// Send_msg from seeing a count of 1 while a write is still running.
        /// </summary>
        private void OnSendMsgCompleted(NetPacket packet)
        {
            lock (pkts)
            {
                pkts.RemoveFirst();
                SendRelocated();
            }
        }

        /// <summary>
        /// Used for failures in both sending and receiving. The socket is closed at once, and
        /// clearing the queue, ConnectFailed and onError run later through ioService. There is no
        /// bClosed check, so each call reports separately.
        /// </summary>
        private void InvokeSendError(SocketError err)
        {
            Close();

            ioService.Post((s) =>
            {
                if (this.removed)
                    return;

                lock (pkts)
                {
                    pkts.Clear();
                }

                LogSystem<NetLog>.Info("connection closed! addr=" + remoteAddr);

                SessionImp.ConnectFailed(this);

                if (this.onError != null)
                    onError(this, err);
            });
        }

        /// <summary>
        /// Closes the socket at once. The posted part reports onConnectFail only for the first
        /// failure since Connect, using bClosed, and empties the send queue.
        /// </summary>
        private void InvokeConnectFail(SocketError err)
        {
            Close();

            ioService.Post((s) =>
            {
                if (this.removed)
                    return;

                if (this.bClosed)
                    return;

                this.bClosed = true;

                lock (pkts)
                {
                    pkts.Clear();
                }

                if (this.onConnectFail != null)
                    onConnectFail(this, err);
            });
        }
        #endregion

        #region common interface

        /// <summary>
        /// Id 0 is treated as having no session: it is logged and returns null. An unknown non-zero
        /// id returns null without logging.
        /// </summary>
        public SessionImp GetSession(int session_id)
        {
            if (session_id == 0)
            {
                LogSystem<NetLog>.Error("GetSession session is null!");
                return null;
            }

            SessionImp ret = null;
            session_idTable.TryGetValue(session_id, out ret);
            return ret;
        }

        /// <summary>
        /// A duplicate id is logged, and the session already in the table is kept.
        /// </summary>
        protected void RegisterSession(SessionImp session)
        {
            if (!session_idTable.ContainsKey(session.GetSessionId()))
                session_idTable.Add(session.GetSessionId(), session);
            else
                LogSystem<NetLog>.Error("session_id=" + session.GetSessionId(), new global::System.Exception());
        }

        /// <summary>
        /// Removing an id that is not present only logs it.
        /// </summary>
        public void RemoveSession(int session_id)
        {
            if (session_idTable.ContainsKey(session_id))
                session_idTable.Remove(session_id);
            else
                LogSystem<NetLog>.Error("session_id=" + session_id, new global::System.Exception());
        }
        #endregion

    }
}
