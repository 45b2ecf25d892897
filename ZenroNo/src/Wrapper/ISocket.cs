using System;
using System.Net;
using System.Runtime.InteropServices;

namespace ZenroNo.Wrapper
{
    /// <summary>
    /// Contract shared by an ordinary socket and any substitute transport. Accept and EndAccept
    /// return ISocket, so accepted connections stay behind the same abstraction and callers never
    /// touch a concrete socket type.
    /// </summary>
    public interface ISocket : IDisposable
    {
        bool Blocking { get; }
        bool Connected { get; }
        bool ExclusiveAddressUse { get; set; }
        IPEndPoint LocalEndPoint { get; }
        IPEndPoint RemoteEndPoint { get; }
        SocketType SocketType { get; }

        ISocket Accept();
        /// <summary>
        /// The Begin and End members follow the .NET asynchronous pattern. Each Begin call is
        /// completed by passing its IAsyncResult to the matching End method, which is where the
        /// result or any failure surfaces.
        /// </summary>
        IAsyncResult BeginAccept(AsyncCallback callback, object state);
        IAsyncResult BeginConnect(IPAddress address, int port, AsyncCallback requestCallback, object state);
        IAsyncResult BeginConnect(IPAddress[] addresses, int port, AsyncCallback requestCallback, object state);
        IAsyncResult BeginConnect(string host, int port, AsyncCallback requestCallback, object state);
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback,
            object state);
        IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback,
            object state);
        void Bind(IPEndPoint localEP);
        void Close();
        void Close(int timeout);
        void Connect(IPAddress address, int port);
        void Connect(IPAddress[] addresses, int port);
        void Connect(IPEndPoint remoteEP);
        void Connect(string host, int port);
        void Shutdown(SocketShutdown how);
        ISocket EndAccept(IAsyncResult asyncResult);
        void EndConnect(IAsyncResult asyncResult);
        /// <summary>
        /// Returns the number of bytes placed into the buffer passed to BeginReceive.
        /// </summary>
        int EndReceive(IAsyncResult asyncResult);
        void EndSend(IAsyncResult asyncResult);
        object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName);
        void Listen(int backlog);
        /// <summary>
        /// The In and Out attributes mark the buffer as both passed in and filled by the call, so
        /// marshalling copies it in both directions. The return value is how many bytes were
        /// actually written from offset onward.
        /// </summary>
        int Receive([In] [Out] byte[] buffer, int offset, int size, SocketFlags flags);
        void Send(byte[] buffer, int offset, int size, SocketFlags flags);
        void Send(byte[] buffer, int size, SocketFlags flags);
        /// <summary>
        /// Whatever the silent flag changes is left to each implementation. Only the signature is
        /// fixed here.
        /// </summary>
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int value, bool silent = false);
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] value, bool silent = false);
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool value, bool silent = false);
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object value,
            bool silent = false);
    }

    /// <summary>
    /// These values are standard option levels: 6, 17 and 41 are the TCP, UDP and IPv6 protocol
    /// numbers, and 0xFFFF is the Windows socket-level constant. Changing them would break any
    /// implementation that passes the value straight to the native option call.
    /// </summary>
    public enum SocketOptionLevel
    {
        // Summary:
        // Set socket option.
        IP = 0,
        // Summary:
        // Set TCP socket option.
        Tcp = 6,
        // Summary:
        // Set UDP socket option.
        Udp = 17,
        // Summary:
        // Set IPv6 socket option.
        IPv6 = 41,
        // Summary:
        //     Set the general socket option.
        Socket = 0xFFFF,
    }

    /// <summary>
    /// The numbering of Receive, Send and Both matches the standard shutdown codes 0, 1 and 2.
    /// </summary>
    public enum SocketShutdown
    {
        // Summary:
        //     Disables a Socket for receiving. This field is constant.
        Receive = 0,
        // Summary:
        //     Disables a Socket for sending. This field is constant.
        Send = 1,
        // Summary:
        //     Disables a Socket for both sending and receiving. This field is constant.
        Both = 2,
    }

    /// <summary>
    /// Unknown is -1 so it can never collide with a real socket kind, all of which are positive.
    /// </summary>
    public enum SocketType
    {
        // Summary:
        //     Specifies an unknown Socket type.
        Unknown = -1,
        // Summary:
        //     Supports reliable, two-way, connection-based byte streams without the
        //     duplication of data and without preservation of boundaries. A System.Net.Sockets.Socket
        //     of this type communicates with a single peer and requires a remote host
        //     connection before communication can begin. System.Net.Sockets.SocketType.Stream
        //     uses the Transmission Control Protocol (System.Net.Sockets.ProtocolType.Tcp)
        //     and the Internet Protocol (System.Net.Sockets.ProtocolType.Ip) address
        //     families.
        Stream = 1,
        // Summary:
        //     Supports datagrams, which are connectionless, unreliable messages of a
        //     fixed (typically small) maximum length. These messages might be lost or
        //     duplicated, and might arrive out of order. A System.Net.Sockets.Socket
        //     of type System.Net.Sockets.SocketType.Dgram can communicate with multiple
        //     peers. If you are using Internet Protocol (System.Net.Sockets.ProtocolType.Ip)
        //     version 4 or version 6 and you are sending broadcast data, you must be
        //     sending from ports that are configured on the system, and you must be
        //     receiving on ports that are configured on the system. With Internet Protocol
        //     (System.Net.Sockets.ProtocolType.Ip) version 6, you cannot use the ports
        //     that are reserved for the operating system.
        Dgram = 2,
        // Summary:
        //     Supports access to the underlying transport protocol. Using the System.Net.Sockets.SocketType.Raw
        //     type, you can communicate using protocols, such as Internet Control Message
        //     Protocol (System.Net.Sockets.ProtocolType.Icmp) and Internet Group Management
        //     Protocol (System.Net.Sockets.ProtocolType.Igmp). Your application must
        //     provide a complete IP header when sending. Received datagrams return with
        //     the IP header and options intact.
        Raw = 3,
        // Summary:
        //     The Reliable Datagram type supports connectionless, message-oriented,
        //     reliably delivered messages, and is useful in server applications that
        //     must have guaranteed delivery of messages. A System.Net.Sockets.Socket
        //     of type System.Net.Sockets.SocketType.Rdm can communicate with multiple
        //     peers. Note that the ReliableDatagram type is not currently implemented.
        Rdm = 4,
        // Summary:
        //     Provides a pseudo-stream Socket that supports the connection-oriented,
        //     reliable, two-way transfer of datagrams with the word boundaries preserved.
        //     A System.Net.Sockets.SocketType.Seqpacket Socket communicates with a single
        //     peer and requires a remote host connection before communication can start.
        Seqpacket = 5,
    }
}
