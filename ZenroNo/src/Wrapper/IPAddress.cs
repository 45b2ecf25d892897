/*
 * Wraps a System.Net.IPAddress in the public IpAddress field and forwards parsing, formatting and
 * address family to it. Any and IPv6Any build a new wrapper on every read, and the family is
 * converted by a numeric cast.
 */
using System;

namespace ZenroNo.Wrapper
{
    public class IPAddress
    {
        public  System.Net.IPAddress IpAddress;
        public static ZenroNo.Wrapper.IPAddress IPv6Any => new IPAddress(System.Net.IPAddress.IPv6Any);
        public IPAddress(System.Net.IPAddress ipAddress)
        {
            IpAddress = ipAddress;
        }
        public IPAddress(Int64 ipAddress)
        {
            IpAddress = new System.Net.IPAddress(ipAddress);
        }

        public static ZenroNo.Wrapper.IPAddress Any => new IPAddress(System.Net.IPAddress.Any);
        public AddressFamily AddressFamily => (AddressFamily)IpAddress.AddressFamily;

        /// <summary>
        /// Throws the framework's FormatException for text that is not an address.
        /// </summary>
        public static ZenroNo.Wrapper.IPAddress Parse(string ipString)
        {
            return new IPAddress(System.Net.IPAddress.Parse(ipString));
        }

        public override string ToString()
        {
            return IpAddress.ToString();
        }
    }
}
