/*
 * What a terminal can learn about its host: the workstation id.
 */
namespace EFTServer.Terminal
{
    public interface ITerminalHost
    {
        string WorkStationID { get; }
    }
}
