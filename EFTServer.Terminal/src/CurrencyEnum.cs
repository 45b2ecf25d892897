/*
 * Currency choices; EUR is 0, so it is also the default value.
 */
namespace EFTServer.Terminal
{
    public enum CurrencyEnum
    {
        EUR = 0
    }
}
