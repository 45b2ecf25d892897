/*
 * Kind of receipt; CustomerReceipt is 0, so it is the default value.
 */
namespace EFTServer.Terminal
{
    public enum ReceiptType
    {
        CustomerReceipt,
        MerchantReceipt,
        MerchantReceiptSignature,
        CustomerReceiptSignature,
        Reprint,
        Unknown
    }
}
