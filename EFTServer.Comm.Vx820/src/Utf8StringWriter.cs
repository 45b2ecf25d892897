/*
 * A StringWriter that reports UTF-8 as its encoding, so an XmlWriter over it declares UTF-8
 * instead of UTF-16.
 */
using System.IO;
using System.Text;

namespace EFTServer.Comm.Vx820
{
    public class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter()
        {
        }

        public Utf8StringWriter(StringBuilder sb)
            : base(sb)
        {
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
