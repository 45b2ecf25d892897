/*
 * Identifiers of one transaction; DemoTerminal uses ReceiptNumber as the receipt reference and
 * ShiftNumber in reconciliation reports.
 */
using System;

namespace EFTServer.Terminal
{
    public interface IBucket
    {
        string ReceiptNumber { get; }
        int StoreID { get; }
        int StoreTerminalID { get; }
        int TransactionNumber { get; }
        int ShiftNumber { get; }
        DateTime BusinessDate { get; }
    }
}
