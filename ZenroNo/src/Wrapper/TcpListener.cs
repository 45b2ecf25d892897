/*
 * Provides a TCP listener whose listening socket comes from an injected ISocketCreator rather than
 * being constructed directly. Each constructor records the local endpoint and creates an unbound
 * stream/TCP socket for that endpoint's address family. Start binds and listens, and only after
 * Listen succeeds does it set the active flag that the accept methods require. Stop closes the
 * socket and immediately creates a fresh unbound one, reapplying the remembered exclusive-address
 * setting, so the same instance can be started again. The synchronous, Begin/End and Task-based
 * accepts all go through the current socket's Accept or BeginAccept/EndAccept.
 */
using System;
using System.Threading.Tasks;

using ZenroNo;
using ZenroNo.Wrapper;

// ReSharper disable InconsistentNaming

namespace ZenroNo.Wrapper
{
    public static class ValidationHelper
    {
        /// <summary>
        /// Accepts the inclusive range IPEndPoint.MinPort to MaxPort, which is 0 to 65535. For
        /// example, 80 passes, while -1 and 65536 fail.
        /// </summary>
        public static bool ValidateTcpPort(int port)
        {
            return port >= System.Net.IPEndPoint.MinPort && port <= System.Net.IPEndPoint.MaxPort;
        }
    }

    public class TcpListener
    {
        #region Fields
        /// <summary>
        /// Start binds to this endpoint, and it is kept after Stop so the replacement socket can be
        /// bound to the same address later.
        /// </summary>
        private IPEndPoint m_ServerSocketEP;

        private ISocket m_ServerSocket; // 用于侦听的套接字

        /// <summary>
        /// Set only once Listen succeeds in Start and cleared by Stop; the Begin and synchronous
        /// accept methods refuse to run while it is false.
        /// </summary>
        private bool m_Active;

        /// <summary>
        /// Remembers the last ExclusiveAddressUse value so that Stop can reapply it to the socket
        /// it recreates.
        /// </summary>
        private bool m_ExclusiveAddressUse;

        #endregion
        /// <summary>
        /// Kept for the listener's whole life because Stop creates replacement sockets with it and
        /// accepted sockets are wrapped in TcpClient instances built with it.
        /// </summary>
        internal ISocketCreator _socketCreator;
        public ISocket Server
        {
            get
            {
                return m_ServerSocket; 
            }
        }
        protected bool Active
        {
            get
            {
                return m_Active;
            }
        }

        public EndPoint LocalEndpoint
        {
            get
            {
                // Before Start this returns the configured endpoint; once active it returns the
                // socket's own bound endpoint, which can differ from the configured one.
                return m_Active ? m_ServerSocket.LocalEndPoint : m_ServerSocketEP;
            }
        }

        /// <exception cref="T:System.InvalidOperationException">Exclusive address use cannot be changed while <see cref="T:System.Net.Sockets.TcpListener" /> is listening for connections.</exception>
        public bool ExclusiveAddressUse
        {
            get
            {
                // Reads the live socket rather than the remembered field, so it reflects whatever
                // the current socket reports.
                return m_ServerSocket.ExclusiveAddressUse;
            }
            set
            {
                // Changing the option is refused while listening, because it only affects a socket
                // before it is bound. The value is written both to the socket and to the field so
                // that it survives Stop.
                if (m_Active)
                {
                    throw new System.InvalidOperationException("net_tcplistener_mustbestopped");
                }
                m_ServerSocket.ExclusiveAddressUse = value;
                m_ExclusiveAddressUse = value;
            }
        }

        /// <summary>
		/// 统一标准的Listener
        /// </summary>
        public TcpListener(ISocketCreator socketCreator, IPEndPoint localEP)
        {
            _socketCreator = socketCreator ?? throw new ArgumentNullException(nameof(socketCreator));
            m_ServerSocketEP = localEP ?? throw new System.ArgumentNullException(nameof(localEP));

            // The socket is created here but not bound until Start; its address family follows the
            // endpoint, so an IPv6 endpoint yields an IPv6 socket.
            m_ServerSocket = socketCreator.Create(m_ServerSocketEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <exception cref="T:System.ArgumentNullException">
        ///   <paramref name="localaddr" /> is null.</exception>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        ///   <paramref name="port" /> is not between <see cref="F:System.Net.IPEndPoint.MinPort" /> and <see cref="F:System.Net.IPEndPoint.MaxPort" />.</exception>
        public TcpListener(ISocketCreator socketCreator, IPAddress localaddr, int port)
        {
            // The address and port are validated before the creator, so a null address is reported
            // even when the creator is also null.
            if (localaddr == null)
            {
                throw new System.ArgumentNullException(nameof(localaddr));
            }
            if (!ValidationHelper.ValidateTcpPort(port))
            {
                throw new System.ArgumentOutOfRangeException(nameof(port));
            }
            // Unlike the endpoint constructor, a null creator here raises a plain Exception rather
            // than ArgumentNullException.
            _socketCreator = socketCreator ?? throw new System.Exception("socketCreator not set");
            m_ServerSocketEP = new IPEndPoint(localaddr, port);

            m_ServerSocket = socketCreator.Create(m_ServerSocketEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <exception cref="T:System.ArgumentOutOfRangeException">
        ///   <paramref name="port" /> is not between <see cref="F:System.Net.IPEndPoint.MinPort" /> and <see cref="F:System.Net.IPEndPoint.MaxPort" />.</exception>
        [Obsolete("This method has been deprecated. Please use TcpListener(IPAddress localaddr, int port) instead. http://go.microsoft.com/fwlink/?linkid=14202")]
        public TcpListener(ISocketCreator socketCreator, int port)
        {
            if (!ValidationHelper.ValidateTcpPort(port))
            {
                throw new System.ArgumentOutOfRangeException(nameof(port));
            }
            _socketCreator = socketCreator ?? throw new System.Exception("socketCreator not set");
            // Binds to the IPv4 any-address on the given port.
            m_ServerSocketEP = new IPEndPoint(IPAddress.Any, port);

            m_ServerSocket = socketCreator.Create(m_ServerSocketEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <summary>
        /// 帮助方法2，不算StaticFactory，只是Helper
        /// </summary>
        public static TcpListener Create(ISocketCreator socketCreator, int port)
        {
            if (!ValidationHelper.ValidateTcpPort(port))
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }

            if (socketCreator == null)
            {
                throw new System.Exception("socketCreator not set");
            }

            // Unlike the port-only constructor, this uses the IPv6 any-address, so the listener
            // gets an IPv6 socket.
            return new TcpListener(socketCreator, IPAddress.IPv6Any, port);
        }

        public void Start()
        {
            // Passes int.MaxValue as the backlog.
            Start(int.MaxValue);
        }

        /// <exception cref="T:System.ArgumentOutOfRangeException">
        ///   <paramref name="backlog" /> is negative.</exception>
        /// <exception cref="T:System.InvalidOperationException">The underlying socket is not available.</exception>
        public void Start(int backlog)
        {
            // In practice only negative values are rejected here, and a backlog of zero is allowed
            // through.
            if (backlog > int.MaxValue || backlog < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(backlog));
            }

            if (m_ServerSocket == null)
            {
                throw new InvalidOperationException("net_InvalidSocketHandle");
            }

            // A second Start while already listening returns early, so its backlog argument has no
            // effect.
            if (m_Active)
            {
                return;
            }

            // Bind runs outside the try block, so a bind failure propagates without Stop and
            // leaves the listener inactive with the same socket.
            m_ServerSocket.Bind(this.m_ServerSocketEP);

            try
            {
                m_ServerSocket.Listen(backlog);
            }
            catch (SocketException)
            {
                // Stop closes the half-prepared socket and swaps in a fresh one, so Start can be
                // retried after the rethrown exception is handled.
                Stop();
                throw;
            }

            m_Active = true;
        }

        public void Stop()
        {
            // if we haven't already cleaned up, close the server socket
            if (m_ServerSocket != null)
            {
                m_ServerSocket.Close();
                this.m_ServerSocket = null;
            }

            m_Active = false;
            // A new unbound socket is created on every Stop, even if the listener was never
            // started, so Server returns a different instance after each call.
            this.m_ServerSocket = _socketCreator.Create(m_ServerSocketEP.AddressFamily, SocketType.Stream,
                                                        ProtocolType.Tcp);
            if (m_ExclusiveAddressUse)
            {
                m_ServerSocket.ExclusiveAddressUse = true;
            }
        }

        /// <exception cref="T:System.InvalidOperationException">
        /// <see cref="M:System.Net.Sockets.TcpListener.Start" /> has not been called.</exception>
        public ISocket AcceptSocket()
        {
            if (!m_Active)
            {
                throw new System.InvalidOperationException("net_stopped");
            }

            // Blocks until a connection arrives and returns the accepted socket as is.
            return m_ServerSocket.Accept();
        }

        /// <exception cref="T:System.InvalidOperationException">
        /// <see cref="M:System.Net.Sockets.TcpListener.Start" /> has not been called.</exception>
        public TcpClient AcceptTcpClient()
        {
            if (!m_Active)
            {
                throw new System.InvalidOperationException("net_stopped");
            }

            // The accepted socket is wrapped in a TcpClient that shares this listener's socket
            // creator.
            return new TcpClient(this._socketCreator,m_ServerSocket.Accept());
        }

        /// <exception cref="T:System.InvalidOperationException">
        /// <see cref="M:System.Net.Sockets.TcpListener.Start" /> has not been called.</exception>
        public IAsyncResult BeginAcceptSocket(AsyncCallback callback, object state)
        {
            if (!m_Active)
            {
                throw new System.InvalidOperationException("net_stopped");
            }

            return m_ServerSocket.BeginAccept(callback, state);
        }

        /// <exception cref="T:System.ArgumentNullException">
        ///   <paramref name="asyncResult" /> is null.</exception>
        /// <exception cref="T:System.ArgumentException">The underlying socket is not available.</exception>
        public ISocket EndAcceptSocket(IAsyncResult asyncResult)
        {
            // The End methods check only that a socket exists, not m_Active, and they complete the
            // accept on whichever socket is current.
            if (asyncResult == null)
            {
                throw new System.ArgumentNullException(nameof(asyncResult));
            }

            if (m_ServerSocket == null)
            {
                throw new ArgumentException("net_io_invalidasyncresult, asyncResult");
            }
            return m_ServerSocket.EndAccept(asyncResult);
        }

        /// <exception cref="T:System.InvalidOperationException">
        /// <see cref="M:System.Net.Sockets.TcpListener.Start" /> has not been called.</exception>
        public IAsyncResult BeginAcceptTcpClient(AsyncCallback callback, object state)
        {
            if (!m_Active)
            {
                throw new InvalidOperationException("net_stopped");
            }

            // Begins exactly like BeginAcceptSocket; the TcpClient is only built in
            // EndAcceptTcpClient.
            return m_ServerSocket.BeginAccept(callback, state);
        }

        /// <exception cref="T:System.ArgumentNullException">
        ///   <paramref name="asyncResult" /> is null.</exception>
        /// <exception cref="T:System.ArgumentException">The underlying socket is not available.</exception>
        public TcpClient EndAcceptTcpClient(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                throw new System.ArgumentNullException(nameof(asyncResult));
            }

            if (m_ServerSocket == null)
            {
                throw new System.ArgumentException("net_io_invalidasyncresult, asyncResult");
            }

            var s = this.m_ServerSocket.EndAccept(asyncResult);
            return new TcpClient(this._socketCreator, s);
        }

        public Task<ISocket> AcceptSocketAsync()
        {
            // Runs the Begin/End pair on a thread-pool task. The callback sets the event, the task
            // waits on it, and then EndAcceptSocket collects the socket. An exception from either
            // call, such as calling on a stopped listener, faults the returned task.
            return Task.Run(() =>
            {
                var re = new System.Threading.ManualResetEvent(false);
                var s = this.BeginAcceptSocket(r =>
                {
                    re.Set();
                    return;
                }, null);
                re.WaitOne();
                return this.EndAcceptSocket(s);
            });
        }

        public Task<TcpClient> AcceptTcpClientAsync()
        {
            // Runs the blocking AcceptTcpClient on a thread-pool task, so calling this on a
            // stopped listener yields a faulted task rather than a synchronous throw.
            return Task.Run(() =>
            {
                return this.AcceptTcpClient();
            });
        }
    }
}
