/*
 * Creates SocketLocal instances behind ISocketCreator; the two-argument Create supplies
 * InterNetworkV6 and forwards to the three-argument one.
 */
using ZenroNo.Wrapper;

namespace ZenroNo
{
    public class SocketLocalCreator : ISocketCreator
    {
        public ISocket Create(SocketType socketType, ProtocolType protocolType)
        {
            return Create(AddressFamily.InterNetworkV6, socketType, protocolType);
        }

        public ISocket Create(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            return new SocketLocal(addressFamily, socketType, protocolType);
        }
    }
}
