/*
 * A preview that can be cleared and can show receipts by type and receipt number.
 */
using System.Collections.Generic;

namespace EFTServer.Terminal
{
    public interface IPrinterPreview
    {
        void ClearLines();
        void PrintReceipt(ReceiptType receiptType, IEnumerable<PrintLine> lines, string receiptNumber);
    }
}
