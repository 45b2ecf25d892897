/*
 * Implements ISocket over a single System.Net.Sockets.Socket held in _socket, forwarding each
 * member to it. Wrapper enums become framework enums by plain casts. Wrapper addresses and
 * endpoints are unwrapped through IpAddress and Port, while accepted sockets and endpoints are
 * wrapped back. Every forwarded call runs inside FormatExceptions, so a framework SocketException
 * surfaces as the wrapper's SocketException. Dispose releases the socket and clears the field.
 */
using System;
using System.Linq;
using ZenroNo.Wrapper;

namespace ZenroNo
{
    public class SocketLocal : ISocket
    {
        /// <summary>
        /// The one underlying socket; a constructor sets it and Dispose clears it.
        /// </summary>
        private System.Net.Sockets.Socket _socket;

        /// <summary>
        /// Runs func and rethrows a framework SocketException as the wrapper SocketException,
        /// carrying over only its ErrorCode and Message; exceptions of any other type pass through
        /// unchanged.
        /// </summary>
        private T FormatExceptions<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                throw new ZenroNo.Wrapper.SocketException(e.ErrorCode, e.Message);
            }
        }

        /// <summary>
        /// Same conversion for calls with no result, such as Bind, Connect and Send.
        /// </summary>
        private void FormatExceptions(Action func)
        {
            try
            {
                func();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                throw new ZenroNo.Wrapper.SocketException(e.ErrorCode, e.Message);
            }
        }

        /// <summary>
        /// The chained three-argument constructor runs first with InterNetworkV6. This body then
        /// assigns _socket a socket from the framework's two-argument constructor, so that second
        /// socket is the one kept.
        /// </summary>
        public SocketLocal(SocketType socketType, ProtocolType protocolType) : this(AddressFamily.InterNetworkV6, socketType, protocolType)
        {
            FormatExceptions(() => _socket = new System.Net.Sockets.Socket((System.Net.Sockets.SocketType)socketType, (System.Net.Sockets.ProtocolType)protocolType));
        }

        public SocketLocal(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            // The enum casts convert by numeric value, so the wrapper AddressFamily, SocketType
            // and ProtocolType must use the framework's underlying values.
            FormatExceptions(() => _socket = new System.Net.Sockets.Socket((System.Net.Sockets.AddressFamily)addressFamily, (System.Net.Sockets.SocketType)socketType, (System.Net.Sockets.ProtocolType)protocolType));
        }

        /// <summary>
        /// Wraps an already created socket, such as one from Accept, taking the reference as is and
        /// converting no exceptions.
        /// </summary>
        public SocketLocal(System.Net.Sockets.Socket socket)
        {
            _socket = socket;
        }
        
        /// <summary>
        /// Disposes the socket, then nulls the field. After that, SocketType reports Unknown, while
        /// the other members dereference the field directly.
        /// </summary>
        public void Dispose()
        {
            FormatExceptions(() => _socket.Dispose());
            _socket = null;
        }

        /// <summary>
        /// Returns a new SocketLocalCreator on each call.
        /// </summary>
        public static ISocketCreator Creator(string relayId)
        {
            return new SocketLocalCreator();
        }

        public bool Blocking => FormatExceptions(() => _socket.Blocking);

        public bool Connected => FormatExceptions(() => _socket.Connected);

        public bool ExclusiveAddressUse { get => FormatExceptions(() => _socket.ExclusiveAddressUse); set => FormatExceptions(() => _socket.ExclusiveAddressUse = value); }

        /// <summary>
        /// A null framework endpoint stays null. Otherwise it is cast to System.Net.IPEndPoint,
        /// which throws InvalidCastException for a non-IP endpoint, and then wrapped.
        /// </summary>
        public IPEndPoint LocalEndPoint => FormatExceptions(() => _socket.LocalEndPoint is null ? null : new IPEndPoint((System.Net.IPEndPoint)_socket.LocalEndPoint));

        public IPEndPoint RemoteEndPoint => FormatExceptions(() => _socket.RemoteEndPoint is null ? null : new IPEndPoint((System.Net.IPEndPoint)_socket.RemoteEndPoint));

        /// <summary>
        /// Tests the field for null first, so this property still answers after Dispose.
        /// </summary>
        public SocketType SocketType => FormatExceptions(() => _socket is null ? SocketType.Unknown : (SocketType)_socket.SocketType);

        /// <summary>
        /// Blocks until a connection arrives, then wraps the accepted framework socket in a new
        /// SocketLocal so callers only see ISocket.
        /// </summary>
        public ISocket Accept()
        {
            return FormatExceptions(() => new SocketLocal(_socket.Accept()));
        }

        /// <summary>
        /// Each Begin method returns the framework's IAsyncResult, which must go to the matching
        /// End method on this same instance.
        /// </summary>
        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            return FormatExceptions(() => _socket.BeginAccept(callback, state));
        }

        public IAsyncResult BeginConnect(IPAddress address, int port, AsyncCallback requestCallback, object state)
        {
            return FormatExceptions(() => _socket.BeginConnect(address.IpAddress, port, requestCallback, state));
        }

        /// <summary>
        /// Unwraps each address to its System.Net.IPAddress before the framework tries them.
        /// </summary>
        public IAsyncResult BeginConnect(IPAddress[] addresses, int port, AsyncCallback requestCallback, object state)
        {
            return FormatExceptions(() => _socket.BeginConnect(addresses.Select(a => a.IpAddress).ToArray(), port, requestCallback, state));
        }

        public IAsyncResult BeginConnect(string host, int port, AsyncCallback requestCallback, object state)
        {
            return FormatExceptions(() => _socket.BeginConnect(host, port, requestCallback, state));
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            return FormatExceptions(() => _socket.BeginReceive(buffer, offset, size, (System.Net.Sockets.SocketFlags)flags, callback, state));
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            return FormatExceptions(() => _socket.BeginSend(buffer, offset, size, (System.Net.Sockets.SocketFlags)flags, callback, state));
        }

        /// <summary>
        /// Builds a new System.Net.IPEndPoint from the wrapper's Address.IpAddress and Port,
        /// because the framework does not accept the wrapper type.
        /// </summary>
        public void Bind(IPEndPoint localEP)
        {
            FormatExceptions(() => _socket.Bind(new System.Net.IPEndPoint(localEP.Address.IpAddress, localEP.Port)));
        }

        public void Shutdown(SocketShutdown how)
        {
            FormatExceptions(() => _socket.Shutdown((System.Net.Sockets.SocketShutdown)how));
        }

        public void Close()
        {
            FormatExceptions(() => _socket.Close());
        }

        public void Close(int timeout)
        {
            FormatExceptions(() => _socket.Close(timeout));
        }

        public void Connect(IPAddress address, int port)
        {
            FormatExceptions(() => _socket.Connect(address.IpAddress, port));
        }

        public void Connect(IPAddress[] addresses, int port)
        {
            FormatExceptions(() => _socket.Connect(addresses.Select(a => a.IpAddress).ToArray(), port));
        }

        public void Connect(IPEndPoint remoteEP)
        {
            FormatExceptions(() => _socket.Connect(new System.Net.IPEndPoint(remoteEP.Address.IpAddress, remoteEP.Port)));
        }

        public void Connect(string host, int port)
        {
            FormatExceptions(() => _socket.Connect(host, port));
        }

        /// <summary>
        /// Completes a BeginAccept and wraps the result the same way Accept does.
        /// </summary>
        public ISocket EndAccept(IAsyncResult asyncResult)
        {
            return FormatExceptions(() => new SocketLocal(_socket.EndAccept(asyncResult)));
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            FormatExceptions(() => _socket.EndConnect(asyncResult));
        }

        /// <summary>
        /// Returns the number of bytes read; on a stream socket, 0 means the peer has closed its
        /// side.
        /// </summary>
        public int EndReceive(IAsyncResult asyncResult)
        {
            return FormatExceptions(() => _socket.EndReceive(asyncResult));
        }
        
        public void EndSend(IAsyncResult asyncResult)
        {
            FormatExceptions(() => _socket.EndSend(asyncResult));
        }

        public object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
        {
            return FormatExceptions(() => _socket.GetSocketOption((System.Net.Sockets.SocketOptionLevel)optionLevel, (System.Net.Sockets.SocketOptionName)optionName));
        }

        public void Listen(int backlog)
        {
            FormatExceptions(() => _socket.Listen(backlog));
        }

        public int Receive(byte[] buffer, int offset, int size, SocketFlags flags)
        {
            return FormatExceptions(() => _socket.Receive(buffer, offset, size, (System.Net.Sockets.SocketFlags)flags));
        }

        /// <summary>
        /// The framework reports how many bytes were sent, and this method drops that count.
        /// </summary>
        public void Send(byte[] buffer, int offset, int size, SocketFlags flags)
        {
            FormatExceptions(() => _socket.Send(buffer, offset, size, (System.Net.Sockets.SocketFlags)flags));
        }

        /// <summary>
        /// Sends the first size bytes of buffer, starting at index 0.
        /// </summary>
        public void Send(byte[] buffer, int size, SocketFlags flags)
        {
            FormatExceptions(() => _socket.Send(buffer, size, (System.Net.Sockets.SocketFlags)flags));
        }

        /// <summary>
        /// Each SetSocketOption overload casts level and name by numeric value and passes the value
        /// to the framework overload of the same value type.
        /// </summary>
        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int value, bool silent = false)
        {
            FormatExceptions(() => _socket.SetSocketOption((System.Net.Sockets.SocketOptionLevel)optionLevel, (System.Net.Sockets.SocketOptionName)optionName, value));
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] value, bool silent = false)
        {
            FormatExceptions(() => _socket.SetSocketOption((System.Net.Sockets.SocketOptionLevel)optionLevel, (System.Net.Sockets.SocketOptionName)optionName, value));
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool value, bool silent = false)
        {
            FormatExceptions(() => _socket.SetSocketOption((System.Net.Sockets.SocketOptionLevel)optionLevel, (System.Net.Sockets.SocketOptionName)optionName, value));
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object value, bool silent = false)
        {
            FormatExceptions(() => _socket.SetSocketOption((System.Net.Sockets.SocketOptionLevel)optionLevel, (System.Net.Sockets.SocketOptionName)optionName, value));
        }
    }
}
