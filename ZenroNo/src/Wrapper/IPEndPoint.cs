namespace ZenroNo.Wrapper
{
    /// <summary>
    /// An address and a port, the wrapper's counterpart of System.Net.IPEndPoint.
    /// </summary>
    public class IPEndPoint : EndPoint
    {
        public IPEndPoint(System.Net.IPEndPoint endPoint) : this(new IPAddress(endPoint.Address), endPoint.Port)
        {
        }

        public IPEndPoint(IPAddress address, int port)
        {
            Address = address;
            Port = port;
        }

        public IPAddress Address { get; }
        public int Port { get; }
        public AddressFamily AddressFamily => Address.AddressFamily;

        public override string ToString()
        {
            return new System.Net.IPEndPoint(Address.IpAddress, Port).ToString();
        }
    }
}
