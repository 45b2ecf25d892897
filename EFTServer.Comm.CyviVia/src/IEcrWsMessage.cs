/*
 * Contract for messages received from the server, each with an ECR id.
 */
namespace EFTServer.Comm.CyviVia
{
    public interface IEcrWsMessage
    {
        string EcrId { get; }
    }
}
