/*
 * Holds one TCP connection as the ISocket in Client, either passed in ready-made or made by the
 * ISocketCreator at connect time, and hands out one NetworkStream over it. Connecting by host name
 * resolves it through DNS and uses the first address returned; connecting by address disposes any
 * earlier socket, creates one in that address's family and wraps BeginConnect/EndConnect in a
 * Task. GetStream needs a connected socket. Dispose closes the stream, which also shuts down and
 * closes the socket, then closes Client itself, swallowing any failure, and clears both fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZenroNo.Wrapper
{
    /// <summary>
    /// A TCP connection over an ISocket. The socket is made at connect time, in the family of the
    /// address connected to, or handed in by a listener's accept.
    /// </summary>
    public class TcpClient : IDisposable
    {
        private readonly ISocketCreator _socketCreator;
        private NetworkStream _stream;

        public TcpClient(ISocketCreator socketCreator) : this(socketCreator, null)
        {
        }

        public TcpClient(ISocketCreator socketCreator, ISocket socket)
        {
            _socketCreator = socketCreator ?? throw new ArgumentNullException(nameof(socketCreator));
            Client = socket;
        }

        public ISocket Client { get; private set; }

        public bool NoDelay
        {
            // Reads false when there is no socket; the setter has no such check and needs Client
            // to be set.
            get => Client != null && Convert.ToInt32(Client.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay)) != 0;
            set => Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, value ? 1 : 0);
        }

        public async Task ConnectAsync(string host, int port)
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            var address = addresses.FirstOrDefault() ?? throw new SocketException("Host not found: " + host);
            await ConnectAsync(new IPAddress(address), port).ConfigureAwait(false);
        }

        public Task ConnectAsync(IPAddress address, int port)
        {
            Client?.Dispose();
            Client = _socketCreator.Create(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            var socket = Client;
            return Task.Factory.FromAsync(socket.BeginConnect(address, port, null, null), socket.EndConnect);
        }

        public NetworkStream GetStream()
        {
            if (Client == null || !Client.Connected)
                throw new InvalidOperationException("The client is not connected");
            // Made once and cached, so every call returns the same stream until Dispose clears it.
            return _stream ?? (_stream = new NetworkStream(Client));
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
            try
            {
                Client?.Close();
            }
            catch (Exception)
            {
                // already closed
            }
            Client = null;
        }
    }
}
