/*
 * Declares an EndPoint type with no members.
 */
using System.Net;

namespace ZenroNo.Wrapper
{
    public class EndPoint
    {
    }
}
