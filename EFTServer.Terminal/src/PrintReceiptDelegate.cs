/*
 * Callback that receives one EFTReceipt per call; DemoTerminal calls it once for each receipt.
 */
namespace EFTServer.Terminal
{
    public delegate bool PrintReceiptDelegate(ITerminal sender, EFTReceipt receipt);
}
