/*
 * Callback through which a terminal passes itself and a TransactionResult for recovery.
 */
namespace EFTServer.Terminal
{
    public delegate void RecoveryDelegate(ITerminal sender, TransactionResult transaction);
}
