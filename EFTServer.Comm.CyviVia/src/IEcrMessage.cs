/*
 * Contract for outgoing messages, each exposing a Timeout value.
 */
namespace EFTServer.Comm.CyviVia
{
    public interface IEcrMessage
    {
        int Timeout { get; }
    }
}
