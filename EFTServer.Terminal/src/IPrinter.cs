/*
 * Receipt printer. PrintReceipt takes the receipt type, lines, receipt number, whether printing is
 * required, and optional readiness checks. WaitUntilPrinterReady takes a timeout in milliseconds
 * and returns a bool, and Preview exposes an IPrinterPreview.
 */
using System;
using System.Collections.Generic;

namespace EFTServer.Terminal
{
    public interface IPrinter : IDisposable
    {
        IPrinterPreview Preview { get; }
        bool PrinterReady { get; }

        void PrintReceipt(ReceiptType receiptType, bool useIntegratedReceipt, IEnumerable<PrintLine> lines,
            string receiptNumber, bool required, bool checkForPrinterReady = false, bool waitUntilPrinterReady = false,
            bool clearScreenOutput = true);

        void ReleasePrintJob();
        bool WaitUntilPrinterReady(uint uTimeoutMilliseconds);
    }
}
