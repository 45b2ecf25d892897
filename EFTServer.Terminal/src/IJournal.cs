/*
 * Journal with open and close calls around a transaction, text lines marked with a JournalIcons
 * value (Info by default), and printed receipts, each taking a DateTime. Preview exposes an
 * IJournalPreview, which is itself an IJournal.
 */
using System;
using System.Collections.Generic;

namespace EFTServer.Terminal
{
    public interface IJournal : IDisposable
    {
        IJournalPreview Preview { get; }
        void OpenTransaction(DateTime businessDate, DateTime dt, JRNL_TransactionType type, int? amountInCents,
            string receiptNumber, string languageCode = "EN");

        void CloseTransaction(DateTime dt, string result, int? amountInCents = null, string receiptNumber = null);
        void DisplayText(DateTime dt, string text, JournalIcons icon = JournalIcons.Info);
        void PrintReceipt(DateTime dt, ReceiptType type, IEnumerable<PrintLine> lines);
    }
}
