using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EFTServer.Terminal;

namespace EFTServer
{
    /// <summary>
    /// The electronic journal: what the terminal hands over for it, by transaction, in a daily
    /// file yyyyMMdd.ejournal in the terminal's log folder.
    /// </summary>
    public class EJournal : IEJournal
    {
        /// <summary>
        /// Serialises appends from this instance only; other instances writing the same file are
        /// not covered.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _folder;
        private readonly ILogging _logging;

        public EJournal(string terminalInterface, ILogging logging)
        {
            _folder = KnownPaths.TerminalLogsPath(terminalInterface);
            _logging = logging;
        }

        public void OpenTransaction(DateTime businessDate, DateTime dt, JRNL_TransactionType type, int? amountInCents, string receiptNumber, string languageCode = "EN")
        {
            // An amount of null leaves "amount=" empty.
            Write($"{dt:yyyy-MM-dd HH:mm:ss} BEGIN {type} receipt={receiptNumber} amount={amountInCents} business date={businessDate:yyyy-MM-dd}");
        }

        public void AddEJournal(string data)
        {
            Write(data);
        }

        public void CloseTransaction(DateTime dt, string result, int? amountInCents = null, string receiptNumber = null)
        {
            Write($"{dt:yyyy-MM-dd HH:mm:ss} END {result} receipt={receiptNumber} amount={amountInCents}");
        }

        public void PrintJournal(IEnumerable<PrintLine> lines)
        {
            Write(string.Join(Environment.NewLine, lines.Select(l => l.Value)));
        }

        private void Write(string text)
        {
            lock (_lock)
            {
                try
                {
                    // The file name comes from the time of writing, not from dt or businessDate,
                    // so a transaction that runs past midnight spans two files.
                    File.AppendAllText(Path.Combine(_folder, $"{DateTime.Now:yyyyMMdd}.ejournal"), text + Environment.NewLine);
                }
                catch (IOException e)
                {
                    _logging?.WriteToLog("EJournal: " + e.Message, e);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
