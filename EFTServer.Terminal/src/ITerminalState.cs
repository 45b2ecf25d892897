/*
 * Terminal status and refund type as plain ints, together with the TerminalType.
 */
namespace EFTServer.Terminal
{
    public interface ITerminalState
    {
        int Status { get; set; }
        int RefundType { get; set; }
        TerminalType Type { get; set; }
    }
}
