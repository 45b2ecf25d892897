/*
 * Whether receipts are integrated or separate; integrated is 0 and so the default, and each value
 * takes its label from ConfigRes.
 */
namespace EFTServer.Terminal
{
    public enum ReceiptOutputEnum
    {
        [ResDescription(typeof(ConfigRes), "Integrated")]
        integrated,

        [ResDescription(typeof(ConfigRes), "Separate")]
        separate
    }
}
