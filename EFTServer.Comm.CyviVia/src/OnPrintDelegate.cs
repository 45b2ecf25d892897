/*
 * Print callback; returning false reports the print to the terminal as failed.
 */
using System.Collections.Generic;

namespace EFTServer.Comm.CyviVia
{
    public delegate bool OnPrintDelegate(bool isMerchantReceipt, List<string> lines, CyviViaTransactionResult transaction);
}
