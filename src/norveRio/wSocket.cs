/*
 * Wraps a .NET Socket as an event-driven TCP listener, TCP client or UDP endpoint, turning each
 * asynchronous begin call into an overridable on* hook that runs when the operation completes.
 * Every begin call first counts itself in a shared pending counter, and every completion path
 * takes that count back out and then calls clear. Teardown therefore happens once, on whichever
 * thread finishes the last outstanding operation after close has locked the counter. Connect,
 * receive and send completions of a TCP connection go through a queue so they run one at a time in
 * completion order, while accept, UDP receive and UDP send completions run concurrently. Received
 * TCP bytes build up in a memory stream that the receive hook reads and trims with pullRecvStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace norveRio
{
    /// <summary>
    /// One instance serves one role: beginAccept, beginConnect or beginReceiveFrom creates the
    /// socket field, and each accepted connection is wrapped in an instance returned by the factory
    /// passed to beginAccept.
    /// </summary>
    public class wSocket
    {
        #region Instance
        /// <summary>
        /// Nothing is opened here; the socket field stays null until a begin method creates a
        /// socket or the accept path installs one.
        /// </summary>
        public wSocket()
        {
        }
        #endregion

        #region Property

        public IPEndPoint localIpEndPoint
        {
            // Null when localEndPoint is unset or not an IP endpoint. For a listener this is the
            // endpoint passed to beginAccept, such as IPAddress.Any with the port, while a client
            // records the endpoint the socket reports once the connect completes.
            get { return localEndPoint as IPEndPoint; }
        }
        public uint localIpEndPointUInt
        {
            // Packs the local IPv4 address into one big-endian number, or returns 0 when no IP
            // endpoint is set.
            get { return endPointToIpUInt(localEndPoint); }
        }
        public IPEndPoint remoteIpEndPoint
        {
            get { return remoteEndPoint as IPEndPoint; }
        }
        public uint remoteIpEndPointUInt
        {
            get { return endPointToIpUInt(remoteEndPoint); }
        }
        #endregion

        #region Variable

        /// <summary>
        /// Public so the accept path can install the accepted socket into the new instance; clear
        /// closes it and sets it to null.
        /// </summary>
        public Socket socket;
        public EndPoint localEndPoint;
        /// <summary>
        /// Set by beginConnect before the connect completes, and taken from the accepted socket for
        /// server-side instances.
        /// </summary>
        public EndPoint remoteEndPoint;
        /// <summary>
        /// Set once inside clear under lock(this); close returns early once it is set, and it keeps
        /// onClosed from running twice.
        /// </summary>
        private bool isClosed;

        /// <summary>
        /// Holds TCP bytes received but not yet consumed; each receive appends at the end and
        /// rewinds to the start before onReceived runs. It exists only after a connect or accept
        /// has succeeded.
        /// </summary>
        protected MemoryStream recvStream;
        /// <summary>
        /// Scratch buffer of recvBufferSize bytes, filled by the one outstanding receive before its
        /// bytes are copied into recvStream.
        /// </summary>
        protected byte[] recvBuffer;
        protected int recvBufferSize;

        /// <summary>
        /// Counts outstanding asynchronous operations: every begin method calls increase(1) before
        /// posting, and every completion or failure path calls decrease(1). Once clear tears down,
        /// this becomes null, and later begin calls treat the null result as cancellation.
        /// </summary>
        protected wPendingCounter pendingCounter = new wPendingCounter(0);

        /// <summary>
        /// Factory called on every completed accept to obtain the instance that will own the new
        /// connection.
        /// </summary>
        private Func<wSocket> acceptedSocketCreator;
        /// <summary>
        /// Connect, Receive and Send completions waiting to be handled; the entry at the head stays
        /// queued while it is processed, so other threads can tell that a drainer is active.
        /// </summary>
        private Queue<Tuple<IAsyncResult, CallBackType>> serializedCallbackQueue =
            new Queue<Tuple<IAsyncResult, CallBackType>>();
        #endregion

        #region Method

        /// <summary>
        /// Win32 SetHandleInformation. Each new socket handle gets it with mask HANDLE_FLAG_INHERIT
        /// and flags 0, so child processes started later do not inherit the socket.
        /// </summary>
        [DllImport("kernel32.dll")]
        protected static extern bool SetHandleInformation(IntPtr hObject, uint dwMask, uint dwFlags);

        protected const UInt32 HANDLE_FLAG_INHERIT = 0x00000001;
        protected const UInt32 HANDLE_FLAG_PROTECT_FROM_CLOSE = 0x00000002;

        /// <summary>
        /// Tears down at most once, and only after close has locked the counter and the count has
        /// reached zero; until then each call returns at once, which is why every completion path
        /// calls it after decrementing. The check and isClosed are set under one lock, so two
        /// threads finishing their last operations cannot both proceed. Each step is wrapped in its
        /// own try, so a failure in one does not skip the rest.
        /// </summary>
        private void clear()
        {
            lock (this)
            {
                if (isClosed || pendingCounter?.isLockedAndZero() != true)
                    return;

                isClosed = true;
            }

            try
            {
                // onClosed runs before the socket and recvStream are released, so the hook can
                // still see them.
                onClosed();
            }
            catch
            {
            }

            if (pendingCounter != null)
            {
                try
                {
                    pendingCounter.Dispose();
                }
                catch
                {
                }
                // With the counter null, every later begin call fails its increase check and
                // reports OperationCanceledException through its hook.
                pendingCounter = null;
            }

            if (socket != null)
            {
                try
                {
                    socket.Close();
                }
                catch
                {
                }
                try
                {
                    socket.Dispose();
                }
                catch
                {
                }
                socket = null;
            }

            if (recvStream != null)
            {
                try
                {
                    recvStream.Close();
                }
                catch
                {
                }
                try
                {
                    recvStream.Dispose();
                }
                catch
                {
                }
                recvStream = null;
            }
        }

        /// <summary>
        /// Starts shutdown: lockIncrement is called on the counter, then the socket is closed so
        /// pending operations complete and release their counts. clear runs at once if nothing is
        /// pending; otherwise the last completion runs it. With wait true the caller then waits in
        /// waitZeroCount. Internal error paths pass false because they run inside completions whose
        /// own count is released only after close returns.
        /// </summary>
        public virtual void close(bool wait = true)
        {
            if (isClosed)
                return;

            pendingCounter?.lockIncrement();

            try
            {
                // Closing the socket makes outstanding accept, receive and send calls complete, so
                // their callbacks decrement the counter and the last one finishes teardown.
                socket?.Close();
            }
            catch
            {
            }

            clear();

            if (wait)
            {
                try
                {
                    pendingCounter?.waitZeroCount(false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Listens on every local IPv4 address at the given port.
        /// </summary>
        public void beginAccept(int port, Func<wSocket> acceptedSocketCreator, int acceptCount = 4, int recvBufferSize = 4096, bool reuseAddress = false)
        {
            beginAccept(new IPEndPoint(IPAddress.Any, port), acceptedSocketCreator, acceptCount, recvBufferSize, reuseAddress);
        }

        /// <summary>
        /// Creates an IPv4 TCP listener, binds and listens, then posts acceptCount accepts so that
        /// many connections can be accepted in parallel; each completed accept posts its own
        /// replacement. Example: with the default of 4, four accept callbacks can run at once on
        /// separate threads. Any setup failure is reported as onAccepted(exception, null), and the
        /// listener closes without waiting.
        /// </summary>
        public void beginAccept(EndPoint ipEndPoint, Func<wSocket> acceptedSocketCreator, int acceptCount = 4, int recvBufferSize = 4096, bool reuseAddress = false)
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                SetHandleInformation(socket.Handle, HANDLE_FLAG_INHERIT, 0);

                if (reuseAddress)
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                socket.Bind(ipEndPoint);
                // int.MaxValue leaves the backlog limit to the operating system.
                socket.Listen(int.MaxValue);
                // Records the endpoint as given rather than socket.LocalEndPoint, so a port of 0
                // is stored as 0.
                localEndPoint = ipEndPoint;
                // Copied into each accepted instance so its receives use the same buffer size.
                this.recvBufferSize = recvBufferSize;
                this.acceptedSocketCreator = acceptedSocketCreator;

                // Stops at the first failed post; by then beginAccept has already reported the
                // failure and closed the listener.
                for (int i = 0; i < acceptCount; i++)
                    if (!beginAccept())
                        break;
            }
            catch (Exception exception)
            {
                try
                {
                    onAccepted(exception, null);
                }
                catch
                {
                }
                close(false);
            }
        }
        /// <summary>
        /// Posts one accept and counts it first. On failure it reports through onAccepted, closes
        /// the listener and returns false. The pending flag ensures the count is taken back only if
        /// it was actually added.
        /// </summary>
        private bool beginAccept()
        {
            var pending = false;

            try
            {
                if (pendingCounter?.increase(1) != true)
                    throw new OperationCanceledException();
                pending = true;

                // Accept completions go through concurrentCallback, so several can be handled at
                // the same time.
                socket.BeginAccept(ar => concurrentCallback(ar, CallBackType.Accept), null);
                return true;
            }
            catch (Exception exception)
            {
                if (pending)
                {
                    try
                    {
                        pendingCounter.decrease(1);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    onAccepted(exception, null);
                }
                catch
                {
                }
                close(false);
                return false;
            }
        }

        public void beginConnect(string host, int port, int recvBufferSize = 4096)
        {
            beginConnect(null, host, port, recvBufferSize);
        }
        /// <summary>
        /// Resolves host and connects to one of its IPv4 addresses picked at random, so repeated
        /// connects can land on different addresses. If resolution yields no IPv4 address,
        /// Random.Next(0) returns 0 and indexing the empty array throws; that exception is reported
        /// through onConnected and closes the instance.
        /// </summary>
        public void beginConnect(EndPoint localEndPoint, string host, int port, int recvBufferSize = 4096, bool reuseAddress = false)
        {
            try
            {
                var addrs =
                    Dns.GetHostAddresses(host).
                    Where(i => i.AddressFamily == AddressFamily.InterNetwork).
                    ToArray();
                beginConnect(localEndPoint, new IPEndPoint(addrs[new Random().Next(addrs.Length)], port), recvBufferSize, reuseAddress);
            }
            catch (Exception exception)
            {
                try
                {
                    onConnected(exception);
                }
                catch
                {
                }
                close(false);
            }
        }

        public void beginConnect(EndPoint remoteEndPoint, int recvBufferSize = 4096)
        {
            beginConnect(null, remoteEndPoint, recvBufferSize);
        }
        /// <summary>
        /// Counts the connect, creates an IPv4 TCP socket, binds it to localEndPoint when one is
        /// given and posts the connect. The completion runs through serializedCallback, where
        /// success allocates the receive buffers, calls onConnected(null) and starts receiving. Any
        /// failure before the post is reported through onConnected(exception) and closes the
        /// instance.
        /// </summary>
        public void beginConnect(EndPoint localEndPoint, EndPoint remoteEndPoint, int recvBufferSize = 4096, bool reuseAddress = false)
        {
            bool pending = false;

            try
            {
                if (pendingCounter?.increase(1) != true)
                    throw new OperationCanceledException();
                pending = true;

                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                SetHandleInformation(socket.Handle, HANDLE_FLAG_INHERIT, 0);

                if (reuseAddress)
                {
                    // Linger on with a zero timeout makes Close reset the connection instead of
                    // shutting down gracefully, so the local port does not sit in TIME_WAIT.
                    // Together with ReuseAddress, this lets the same local endpoint be bound again
                    // right away.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                }

                if (localEndPoint != null)
                    socket.Bind(localEndPoint);

                // Stored before the connect completes, so remoteIpEndPoint is already available
                // inside a failed onConnected.
                this.remoteEndPoint = remoteEndPoint;
                this.recvBufferSize = recvBufferSize;
                socket.BeginConnect(remoteEndPoint, ar => serializedCallback(ar, CallBackType.Connect), null);
            }
            catch (Exception exception)
            {
                if (pending)
                {
                    try
                    {
                        pendingCounter.decrease(1);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    onConnected(exception);
                }
                catch
                {
                }
                close(false);
            }
        }

        /// <summary>
        /// Posts the connection's receive into recvBuffer. It is started once after connect or
        /// accept and again from each Receive completion, so only one receive per connection is
        /// outstanding. On failure the hook gets the exception with SocketError.SocketError and the
        /// instance closes.
        /// </summary>
        private void beginReceive()
        {
            var pending = false;

            try
            {
                if (pendingCounter?.increase(1) != true)
                    throw new OperationCanceledException();
                pending = true;

                // Always reads into the start of recvBuffer; the completion copies the bytes out
                // before the next receive reuses the buffer.
                socket.BeginReceive(recvBuffer, 0, recvBufferSize, SocketFlags.None, ar => serializedCallback(ar, CallBackType.Receive), null);
            }
            catch (Exception exception)
            {
                if (pending)
                {
                    try
                    {
                        pendingCounter.decrease(1);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    onReceived(exception, SocketError.SocketError);
                }
                catch
                {
                }
                close(false);
            }
        }

        /// <summary>
        /// Encodes str with UTF-8 unless another encoding is given, and sends all of its bytes.
        /// </summary>
        public void beginSend(string str, Encoding encoding = null)
        {
            beginSend((encoding ?? Encoding.UTF8).GetBytes(str), 0, -1);
        }
        /// <summary>
        /// Sends length bytes from offset, where -1 means the rest of the buffer: a 10-byte buffer
        /// with offset 3 sends 7 bytes. The context carries the buffer, the sizes and the caller's
        /// arg back to onSent. If posting fails, exception and SocketError.SocketError are set on
        /// the context, onSent is called and the instance closes. Send completions run through
        /// serializedCallback, one at a time together with receive completions.
        /// </summary>
        public void beginSend(byte[] buffer, int offset = 0, int length = -1, object arg = null)
        {
            var context = new TcpContext
            {
                buffer = buffer,
                bufferOffset = offset,
                bufferLegnth = length == -1 ? buffer.Length - offset : length,
                arg = arg,
            };

            bool pending = false;

            try
            {
                if (pendingCounter?.increase(1) != true)
                    throw new OperationCanceledException();
                pending = true;

                socket.BeginSend(buffer, offset, context.bufferLegnth, SocketFlags.None, ar => serializedCallback(ar, CallBackType.Send), context);
            }
            catch (Exception exception)
            {
                if (pending)
                {
                    try
                    {
                        pendingCounter.decrease(1);
                    }
                    catch
                    {
                    }
                }
                context.exception = exception;
                context.socketError = SocketError.SocketError;
                try
                {
                    onSent(context);
                }
                catch
                {
                }
                close(false);
            }
        }

        /// <summary>
        /// Half-closes the connection: the peer sees end of stream, while this side can still
        /// receive. Errors, including those from a closed socket, are ignored.
        /// </summary>
        public void postShutdownSend()
        {
            try
            {
                socket?.Shutdown(SocketShutdown.Send);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Receives UDP on every local IPv4 address at the given port.
        /// </summary>
        public void beginReceiveFrom(int port, int beginReceiveFromCount = 16, int bufferSize = 65536)
        {
            beginReceiveFrom(new IPEndPoint(IPAddress.Any, port), beginReceiveFromCount, bufferSize);
        }

        /// <summary>
        /// Creates an IPv4 UDP socket with broadcast enabled, binds it, sets both kernel buffer
        /// sizes to bufferSize and posts beginReceiveFromCount receives. Each receive gets its own
        /// UdpContext and bufferSize-byte buffer, because their completions run concurrently; the
        /// defaults post 16 receives of 65536 bytes each. A failure reaches onReceivedFrom with
        /// only localEndPoint and exception set, and then the instance closes.
        /// </summary>
        public void beginReceiveFrom(EndPoint localEndPoint, int beginReceiveFromCount = 16, int bufferSize = 65536)
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                
                SetHandleInformation(socket.Handle, HANDLE_FLAG_INHERIT, 0);

                socket.EnableBroadcast = true;
                socket.Bind(localEndPoint);
                socket.SendBufferSize = bufferSize;
                socket.ReceiveBufferSize = bufferSize;

                this.localEndPoint = localEndPoint;

                for (var i = 0; i < beginReceiveFromCount; i++)
                    beginReceiveFrom(new UdpContext()
                    {
                        localEndPoint = localEndPoint,
                        remoteEndPoint = new IPEndPoint(IPAddress.Any, 0),
                        buffer = new byte[bufferSize],
                    });
            }
            catch (Exception exception)
            {
                try
                {
                    onReceivedFrom(new UdpContext()
                    {
                        localEndPoint = localEndPoint,
                        exception = exception,
                    });
                }
                catch
                {
                }
                close(false);
            }
        }
        /// <summary>
        /// Re-posts a receive with a context that may be reused from an earlier datagram, so its
        /// length and exception are reset first. A refused count throws OperationCanceledException
        /// to the caller. If posting fails with a SocketException whose code isIgnoreException
        /// lists, the post is retried at once. Any other exception takes the count back and is
        /// rethrown for the caller to report.
        /// </summary>
        private void beginReceiveFrom(UdpContext context)
        {
            if (pendingCounter?.increase(1) != true)
                throw new OperationCanceledException();

            EndPoint remoteEndPoint = context.remoteEndPoint;

            context.bufferLength = 0;
            context.exception = null;

            while (true)
                try
                {
                    socket.BeginReceiveFrom(context.buffer, 0, context.buffer.Length, SocketFlags.None, ref remoteEndPoint,
                        ar => concurrentCallback(ar, CallBackType.ReceiveFrom), context);
                    break;
                }
                catch (Exception exception)
                {
                    if (isIgnoreException((exception as SocketException)?.ErrorCode))
                        continue;
                    try
                    {
                        pendingCounter.decrease(1);
                    }
                    catch
                    {
                    }
                    throw;
                }
        }

        /// <summary>
        /// Resolves host, picks a random IPv4 address and sends through the EndPoint overload,
        /// which builds its own context. The context made here only reports a failure from this
        /// method to onSentTo, and such a failure does not close the socket.
        /// </summary>
        public void beginSendTo(string host, int port, byte[] buffer, int offset = 0, int length = -1, object arg = null)
        {
            var context = new UdpContext
            {
                buffer = buffer,
                bufferOffset = offset,
                bufferLength = length == -1 ? buffer.Length - offset : length,
                arg = arg,
            };

            try
            {
                var addrs =
                    Dns.GetHostAddresses(host).
                    Where(i => i.AddressFamily == AddressFamily.InterNetwork).
                    ToArray();
                context.remoteEndPoint = new IPEndPoint(addrs[new Random().Next(addrs.Length)], port);
                beginSendTo(context.remoteEndPoint, buffer, offset, length, arg);
            }
            catch (Exception exception)
            {
                context.exception = exception;
                try
                {
                    onSentTo(context);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// As in beginSend, a length of -1 means every byte after offset.
        /// </summary>
        public void beginSendTo(EndPoint remoteEndPoint, byte[] buffer, int offset = 0, int length = -1, object arg = null)
        {
            beginSendTo(new UdpContext()
            {
                remoteEndPoint = remoteEndPoint,
                buffer = buffer,
                bufferOffset = offset,
                bufferLength = length == -1 ? buffer.Length - offset : length,
                arg = arg,
            });
        }
        /// <summary>
        /// Counts and posts one datagram send, whose completion runs concurrently with others. A
        /// posting failure is reported through onSentTo with exception set. The socket then closes
        /// unless isIgnoreException lists the error code, so, for example, an unreachable network
        /// leaves the UDP socket usable.
        /// </summary>
        private void beginSendTo(UdpContext context)
        {
            bool pending = false;

            try
            {
                if (pendingCounter?.increase(1) != true)
                    throw new OperationCanceledException();
                pending = true;

                socket.BeginSendTo(context.buffer, context.bufferOffset, context.bufferLength, SocketFlags.None, context.remoteEndPoint,
                    ar => concurrentCallback(ar, CallBackType.SendTo), context);
            }
            catch (Exception exception)
            {
                if (pending)
                {
                    try
                    {
                        pendingCounter.decrease(1);
                    }
                    catch
                    {
                    }
                }
                context.exception = exception;
                try
                {
                    onSentTo(context);
                }
                catch
                {
                }
                if (!isIgnoreException((exception as SocketException)?.ErrorCode))
                    close(false);
            }
        }

        /// <summary>
        /// Runs TCP connect, receive and send completions one at a time. The thread that enqueues
        /// into an empty queue becomes the drainer; a thread that finds another entry already
        /// queued just returns. Example: a send completes on thread A, which starts draining; a
        /// receive completes on thread B during onSent, sees Count 2 and returns; A then dequeues
        /// the send, sees Count 1 and handles the receive.
        /// </summary>
        private void serializedCallback(IAsyncResult ar, CallBackType callBackType)
        {
            {
                var queue = serializedCallbackQueue;
                lock (queue)
                {
                    serializedCallbackQueue.Enqueue(Tuple.Create(ar, callBackType));

                    if (serializedCallbackQueue.Count > 1)
                        return;
                }
            }

            while (true)
            {
                IAsyncResult eAsyncResult;
                CallBackType eCallbackType;
                {
                    var queue = serializedCallbackQueue;
                    lock (queue)
                    {
                        var pair = serializedCallbackQueue.Peek();
                        eAsyncResult = pair.Item1;
                        eCallbackType = pair.Item2;
                    }
                }

                switch (eCallbackType)
                {
                    case CallBackType.Connect:
                        try
                        {
                            socket.EndConnect(eAsyncResult);
                            // Reads the endpoint actually bound, including the port the system
                            // assigned when no local endpoint was given.
                            localEndPoint = socket.LocalEndPoint;
                            // The receive buffers are allocated only after a successful connect,
                            // so recvStream is null until then.
                            recvStream = new MemoryStream();
                            recvBuffer = new byte[recvBufferSize];
                        }
                        catch (Exception exception)
                        {
                            try
                            {
                                onConnected(exception);
                            }
                            catch
                            {
                            }
                            close(false);
                            break;
                        }

                        // A throw from onConnected(null) closes the connection instead of starting
                        // to receive.
                        try
                        {
                            onConnected(null);
                        }
                        catch
                        {
                            close(false);
                            break;
                        }

                        beginReceive();
                        break;

                    case CallBackType.Receive:
                        int recvBytesCount;
                        var eError = SocketError.SocketError;
                        try
                        {
                            // The overload with an out SocketError reports socket errors through
                            // eError rather than throwing.
                            recvBytesCount = socket.EndReceive(eAsyncResult, out eError);

                            if (recvBytesCount > 0)
                            {
                                // Appends after any bytes the hook left unconsumed, then rewinds
                                // so onReceived reads from the oldest buffered byte;
                                // pullRecvStream drops what the hook has used.
                                recvStream.Seek(0, SeekOrigin.End);
                                recvStream.Write(recvBuffer, 0, recvBytesCount);
                            }
                            recvStream.Seek(0, SeekOrigin.Begin);
                        }
                        catch (Exception exception)
                        {
                            try
                            {
                                onReceived(exception, eError);
                            }
                            catch
                            {
                            }
                            close(false);
                            break;
                        }

                        // A zero-byte read means the peer has shut down its sending side. In that
                        // case, or on any socket error, the hook gets a null exception with
                        // (SocketError)(-1) and the connection closes after it returns. Example:
                        // 512 bytes arriving with Success give proceed true, and the hook sees
                        // Success.
                        var proceed = eError == 0 && recvBytesCount > 0;
                        try
                        {
                            onReceived(null, proceed ? eError : (SocketError)(-1));
                        }
                        catch
                        {
                            proceed = false;
                        }

                        if (!proceed)
                            close(false);
                        else if (!pendingCounter.isLocked())
                            beginReceive();
                        break;

                    case CallBackType.Send:
                        var sendContext = (TcpContext)eAsyncResult.AsyncState;
                        int sendSize;
                        eError = SocketError.SocketError;
                        try
                        {
                            sendSize = socket.EndSend(eAsyncResult, out eError);
                        }
                        catch (Exception exception)
                        {
                            sendContext.exception = exception;
                            sendContext.socketError = eError;
                            try
                            {
                                onSent(sendContext);
                            }
                            catch
                            {
                            }
                            close(false);
                            break;
                        }
                        // A partial send counts as a failure. Unless every requested byte went out
                        // with Success, socketError becomes (SocketError)(-1) and the connection
                        // closes after onSent; for example, 60 of 100 bytes sent gives -1 and a
                        // close.
                        proceed = eError == 0 && sendSize == sendContext.bufferLegnth;
                        sendContext.socketError = proceed ? eError : (SocketError)(-1);
                        try
                        {
                            onSent(sendContext);
                        }
                        catch
                        {
                            proceed = false;
                        }

                        if (!proceed)
                            close(false);
                        break;
                }

                // Releases the count taken by the begin call of this completion; clear then tears
                // down if close is in progress and this was the last outstanding operation.
                pendingCounter.decrease(1);
                clear();

                {
                    var queue = serializedCallbackQueue;
                    lock (queue)
                    {
                        // The head is removed only after its work and teardown are done, so a
                        // completion arriving meanwhile still sees Count above 1 and leaves its
                        // work to this loop.
                        serializedCallbackQueue.Dequeue();
                        if (serializedCallbackQueue.Count == 0)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles accept and UDP completions, which may run on several threads at once; like the
        /// serialized path, each ends by releasing its count and calling clear.
        /// </summary>
        private void concurrentCallback(IAsyncResult ar, CallBackType type)
        {
            switch (type)
            {
                case CallBackType.Accept:
                    wSocket acceptedSocket = null;
                    try
                    {
                        // The new instance takes recvBufferSize from the listener and gets fresh
                        // receive buffers, since it never goes through beginConnect.
                        var newSocket = socket.EndAccept(ar);
                        acceptedSocket = acceptedSocketCreator();
                        acceptedSocket.socket = newSocket;

                        acceptedSocket.localEndPoint = acceptedSocket.socket.LocalEndPoint;
                        acceptedSocket.remoteEndPoint = acceptedSocket.socket.RemoteEndPoint;

                        acceptedSocket.recvStream = new MemoryStream();
                        acceptedSocket.recvBuffer = new byte[recvBufferSize];
                        acceptedSocket.recvBufferSize = recvBufferSize;
                    }
                    catch (Exception exception)
                    {
                        // A failed accept closes any half-built instance. Codes listed by
                        // isIgnoreException, such as a connection reset, only re-post the accept;
                        // other errors report to onAccepted and close the listener, which posts no
                        // replacement.
                        acceptedSocket?.close(false);

                        if (!isIgnoreException((exception as SocketException)?.ErrorCode))
                        {
                            try
                            {
                                onAccepted(exception, null);
                            }
                            catch
                            {
                            }
                            close(false);
                        }
                        else
                            beginAccept();
                        break;
                    }

                    try
                    {
                        onAccepted(null, acceptedSocket);
                    }
                    catch (Exception exception)
                    {
                        // Only an exception from the handler that is a SocketException with a
                        // listed code lets the new socket go on to receive. Any other exception
                        // closes only the accepted socket, not the listener, which posts its next
                        // accept.
                        if (!isIgnoreException((exception as SocketException)?.ErrorCode))
                        {
                            acceptedSocket.close(false);
                            beginAccept();
                            break;
                        }
                    }

                    // Receiving starts only after onAccepted returns, so the hook can set up its
                    // state before any onReceived. The next accept is then posted to replace the
                    // one that just completed.
                    acceptedSocket.beginReceive();
                    beginAccept();
                    break;

                case CallBackType.ReceiveFrom:
                    // The same context and buffer are reused for the next receive right after
                    // onReceivedFrom returns, so the hook must copy any data it keeps.
                    var eUdpContext = (UdpContext)ar.AsyncState;
                    try
                    {
                        // EndReceiveFrom writes the sender into the context, and its result
                        // becomes the datagram length; exceptions thrown by the hook are ignored.
                        eUdpContext.bufferLength = socket.EndReceiveFrom(ar, ref eUdpContext.remoteEndPoint);
                        try
                        {
                            onReceivedFrom(eUdpContext);
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception exception)
                    {
                        // Listed error codes are skipped without a hook call, and the receive is
                        // re-posted with the same context. Other errors are reported with
                        // exception set, close the socket and end this receive loop.
                        if (!isIgnoreException((exception as SocketException)?.ErrorCode))
                        {
                            eUdpContext.exception = exception;
                            try
                            {
                                onReceivedFrom(eUdpContext);
                            }
                            catch
                            {
                            }
                            close(false);
                            break;
                        }
                    }
                    // If re-posting fails, including through OperationCanceledException once the
                    // counter refuses, the hook sees that exception and the socket closes.
                    try
                    {
                        beginReceiveFrom(eUdpContext);
                    }
                    catch (Exception exception)
                    {
                        eUdpContext.exception = exception;
                        try
                        {
                            onReceivedFrom(eUdpContext);
                        }
                        catch
                        {
                        }
                        close(false);
                    }
                    break;

                case CallBackType.SendTo:
                    // On success bufferLength is replaced by the count of bytes actually sent;
                    // errors reach onSentTo through exception but do not close the socket here.
                    var context = (UdpContext)ar.AsyncState;
                    try
                    {
                        context.bufferLength = socket.EndSendTo(ar);
                        try
                        {
                            onSentTo(context);
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception exception)
                    {
                        context.exception = exception;
                        try
                        {
                            onSentTo(context);
                        }
                        catch
                        {
                        }
                        break;
                    }
                    break;
            }

            pendingCounter.decrease(1);
            clear();
        }

        /// <summary>
        /// Hooks for subclasses; each does nothing by default. A throw from onConnected(null), or
        /// from onReceived or onSent after a completed operation, closes the connection. A throw
        /// from onAccepted closes only the accepted instance unless it is a SocketException with a
        /// listed code. Throws in other places are swallowed.
        /// </summary>
        protected virtual void onAccepted(Exception exception, wSocket acceptedSocket) { }
        protected virtual void onClosed() { }
        protected virtual void onConnected(Exception exception) { }
        protected virtual void onSent(TcpContext context) { }
        protected virtual void onSentTo(UdpContext context) { }
        protected virtual void onReceived(Exception exception, SocketError socketError) { }
        protected virtual void onReceivedFrom(UdpContext context) { }

        /// <summary>
        /// Returns true for the listed socket error codes, which callers treat as affecting one
        /// datagram or one pending connection rather than the whole socket. A null code, meaning
        /// the exception was not a SocketException, returns false.
        /// </summary>
        private static bool isIgnoreException(int? errorCode)
        {
            if (errorCode.HasValue)
                switch (errorCode.GetValueOrDefault())
                {
                    case 10040:     // WSAEMSGSIZE
                    case 10047:     // WSAEAFNOSUPPORT
                    case 10049:     // WSAEADDRNOTAVAIL
                    case 10051:     // WSAENETUNREACH
                    case 10052:     // WSAENETRESET
                    case 10054:     // WSAECONNRESET
                    case 10065:     // WSAEHOSTUNREACH
                        return true;
                }
            return false;
        }

        private static UInt32 endPointToIpUInt(EndPoint endPoint)
        {
            var address = (endPoint as IPEndPoint)?.Address.GetAddressBytes();
            if ((address == null) || (address.Length < 4))
                return 0;

            return (UInt32)address[0] << 24 | (UInt32)address[1] << 16 | (UInt32)address[2] << 8 | address[3];
        }

        /// <summary>
        /// Drops the bytes already consumed from recvStream by moving the rest to the front. Pass
        /// the position up to which data was used, or -1 to use the current position. Example: with
        /// 100 bytes buffered and position 60, bytes 60 to 99 move to 0 to 39, the length becomes
        /// 40 and the position 0. When nothing remains, the stream is emptied.
        /// </summary>
        public void pullRecvStream(long fromPosition = -1)
        {
            if (fromPosition >= 0)
                recvStream.Position = fromPosition;

            int count = (int)(recvStream.Length - recvStream.Position);
            if (count <= 0)
            {
                recvStream.SetLength(0);
                return;
            }

            // GetBuffer is allowed because recvStream is created with the parameterless
            // MemoryStream constructor, and copying within that buffer avoids a new allocation.
            var recvStreamBuffer = recvStream.GetBuffer();
            Buffer.BlockCopy(recvStreamBuffer, (int)recvStream.Position, recvStreamBuffer, 0, count);
            recvStream.SetLength(count);
            recvStream.Position = 0;
        }
        #endregion

        #region Enum

        /// <summary>
        /// concurrentCallback handles Accept, ReceiveFrom and SendTo; serializedCallback handles
        /// Connect, Receive and Send.
        /// </summary>
        private enum CallBackType
        {
            Accept,
            Connect,
            Receive,
            ReceiveFrom,
            Send,
            SendTo,
        }
        #endregion

        #region Structure

        /// <summary>
        /// Per-send state passed to BeginSend and handed back to onSent with the outcome.
        /// </summary>
        public class TcpContext
        {
            public byte[] buffer;
            public int bufferOffset;
            /// <summary>
            /// Byte count requested; the completion compares it with the bytes actually sent.
            /// </summary>
            public int bufferLegnth;
            public object arg;

            public Exception exception;
            /// <summary>
            /// Holds the socket result on a full send, (SocketError)(-1) on a partial one, and
            /// SocketError.SocketError when posting fails.
            /// </summary>
            public SocketError socketError;
        }
        /// <summary>
        /// State for one UDP datagram. For receives, bufferLength holds the bytes received and
        /// remoteEndPoint the sender. For sends, bufferLength holds the requested count until the
        /// completion replaces it with the count sent. exception is set on failure and is cleared
        /// before a receive context is reused.
        /// </summary>
        public class UdpContext
        {
            public EndPoint localEndPoint;
            public EndPoint remoteEndPoint;

            public byte[] buffer;
            public int bufferOffset;
            public int bufferLength;
            public object arg;

            public Exception exception;

            public IPEndPoint localIpEndPoint
            {
                get { return localEndPoint as IPEndPoint; }
            }
            public IPEndPoint remoteIpEndPoint
            {
                get { return remoteEndPoint as IPEndPoint; }
            }
            public uint localIpEndPointUInt
            {
                get { return endPointToIpUInt(localEndPoint); }
            }
            public uint remoteIpEndPointUInt
            {
                get { return endPointToIpUInt(remoteEndPoint); }
            }
        }
        #endregion
    }
}
