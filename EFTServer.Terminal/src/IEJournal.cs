/*
 * Electronic journal with open and close calls around a transaction, raw data appends and journal
 * printing. Amounts are nullable cents, and the language code defaults to EN.
 */
using System;
using System.Collections.Generic;

namespace EFTServer.Terminal
{
    public interface IEJournal : IDisposable
    {
        void OpenTransaction(DateTime businessDate, DateTime dt, JRNL_TransactionType type, int? amountInCents,
            string receiptNumber, string languageCode = "EN");

        void AddEJournal(string data);

        void CloseTransaction(DateTime dt, string result, int? amountInCents = null, string receiptNumber = null);

        void PrintJournal(IEnumerable<PrintLine> lines);
    }
}
