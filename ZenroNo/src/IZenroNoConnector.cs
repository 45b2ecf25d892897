/*
 * Declares the contract for a connector that drives sockets through integer connection ids rather
 * than socket objects, together with the result and exception shapes it returns. Each operation
 * returns an ICommandResult or a subtype of it. A subtype adds either the new socket's id or the
 * received bytes. Success, timeout and a recorded exception travel as data in the result instead
 * of being thrown. ISocketCreator is a separate factory, which the wrapper types use to build
 * ISocket instances.
 */
using ZenroNo.Wrapper;

namespace ZenroNo
{
    public interface IZenroNoConnector
    {
        ICommandResult SocketKeepAlive(int connectionId);
        ISocketAcceptResult SocketAccept(int connectionId);
        ICommandResult SocketClose(int connectionId, int closeTimeout);

        /// <summary>
        /// Connect takes an endpoint rather than an id. The SocketId in its result is the id to
        /// pass to the other calls for that connection.
        /// </summary>
        ISocketConnectResult SocketConnect(IPEndPoint endpoint);

        ICommandResult SocketDispose(int connectionId);

        ISocketBindAndListenResult SocketListen(IPEndPoint endpoint, int backlog);

        /// <summary>
        /// Receive takes only a byte count and hands the data back inside its result, whereas
        /// SocketSend takes a caller-supplied buffer.
        /// </summary>
        ISocketReceiveResult SocketReceive(int connectionId,  int count, int timeout, int nodelay);
        ICommandResult SocketSend(int connectionId, byte[] buffer, int count, int timeout, int nodelay);

        ICommandResult SocketShutdown(int connectionId, SocketShutdown how);
    }

    public interface IZenroNoException
    {
        string Message { get; set; }

        string Message2 { get; set; }
        int Code{ get; set; }

        string StackTrace { get; set; }

        string Source { get; set; }

        string ClassName { get; set; }

        System.Exception Ex();
    }

    public interface ICommandResult
    {
        int Id { get; set; }

        /// <summary>
        /// Failures are reported through this record on the result object, so callers must inspect
        /// it along with Result and Timeout.
        /// </summary>
        IZenroNoException Exception { get; set; }

        bool Result { get; set; }

        bool Timeout { get; set; }

    }

    public interface ISocketConnectResult : ICommandResult
    {
        int SocketId { get; set; }
    }

    public interface ISocketCreator
    {
        ISocket Create(SocketType socketType, ProtocolType protocolType);
        ISocket Create(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType);
    }

    public interface ISocketBindAndListenResult : ICommandResult
    {
        int SocketId { get; set; }
    }

    public interface ISocketAcceptResult : ICommandResult
    {
        int SocketId { get; set; }
    }

    public interface ISocketReceiveResult : ICommandResult
    {
        byte[] Buffer { get; }

        int Count { get; }
    }
}
