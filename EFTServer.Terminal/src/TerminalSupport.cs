/*
 * Capability flags combined with |; no flag has the value 2. For example, DemoTerminal declares
 * Refund|Payment|Reprint|Reconciliation|ReconciliationReport, which is 1+4+8+32+4096 = 4141.
 */
using System;

namespace EFTServer.Terminal
{
    [Flags]
    public enum TerminalSupport
    {
        None = 0,
        Refund = 1,
        Payment = 4,
        Reprint = 8,
        RefundOnDevice = 16,
        Reconciliation = 32,
        ReconciliationWithParam = 64,
        Diagnostics = 128,
        PaymentOnDevice = 256,
        EJournal = 512,
        JournalPrinter = 1024,
        TerminalInfo = 2048,
        ReconciliationReport = 4096
    }
}
