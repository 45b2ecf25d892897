namespace ZenroNo.Wrapper
{
    /// <summary>
    /// The values are those of System.Net.Sockets.AddressFamily, since SocketLocal and IPAddress
    /// cast between the two.
    /// </summary>
    public enum AddressFamily
    {
        Unknown = -1,
        Unspecified = 0,
        InterNetwork = 2,
        InterNetworkV6 = 23
    }

    /// <summary>
    /// The values are those of System.Net.Sockets.ProtocolType.
    /// </summary>
    public enum ProtocolType
    {
        Unknown = -1,
        IP = 0,
        Icmp = 1,
        Igmp = 2,
        Tcp = 6,
        Udp = 17
    }

    /// <summary>
    /// The values are those of System.Net.Sockets.SocketFlags.
    /// </summary>
    [System.Flags]
    public enum SocketFlags
    {
        None = 0,
        OutOfBand = 1,
        Peek = 2,
        DontRoute = 4
    }

    /// <summary>
    /// The values are those of System.Net.Sockets.SocketOptionName.
    /// </summary>
    public enum SocketOptionName
    {
        NoDelay = 1,
        ReuseAddress = 4,
        KeepAlive = 8,
        Linger = 128,
        SendBuffer = 4097,
        ReceiveBuffer = 4098,
        SendTimeout = 4101,
        ReceiveTimeout = 4102
    }
}
