using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EFTServer.Terminal;

namespace EFTServer
{
    /// <summary>
    /// The operator's journal: shows each transaction in the journal pane (Preview) and keeps it
    /// in a weekly file, yyyyMM + week + ".journal.xml" in the terminal's log folder, that
    /// JournalTransaction.Load reads back.
    /// </summary>
    public class Journal : IJournal
    {
        /// <summary>
        /// The element that carries a transaction's amount and receipt number, by type.
        /// </summary>
        public static readonly Dictionary<JRNL_TransactionType, string> XmlNames = new Dictionary<JRNL_TransactionType, string>
        {
            { JRNL_TransactionType.TT_PAYMENT, "Payment" },
            { JRNL_TransactionType.TT_REPRINT, "Reprint" },
            { JRNL_TransactionType.TT_SUMMARY_REPORT, "SummaryReport" },
            { JRNL_TransactionType.TT_DIAGNOSIS, "Diagnosis" },
            { JRNL_TransactionType.TT_INIT, "Init" },
            { JRNL_TransactionType.TT_CANCELATION, "Cancelation" },
            { JRNL_TransactionType.TT_REFUND, "Refund" },
            { JRNL_TransactionType.TT_TEST_HOSTCONNECTION, "TestHostConnection" },
            { JRNL_TransactionType.TT_LIST_UNSEND_TRANSACTIONS, "ListUnsendTransactions" },
            { JRNL_TransactionType.TT_CONNECT, "Connect" },
            { JRNL_TransactionType.TT_DISCONNECT, "Disconnect" },
            { JRNL_TransactionType.TT_RECOVERY, "Recovery" }
        };

        private readonly object _lock = new object();
        private readonly string _folder;
        private readonly JournalControl _preview;
        private readonly ILogging _logging;
        private XElement _transaction;
        private DateTime _opened;

        public Journal(string terminalInterface, JournalControl preview, ILogging logging)
        {
            _folder = KnownPaths.TerminalLogsPath(terminalInterface);
            _preview = preview;
            _logging = logging;
        }

        public IJournalPreview Preview => _preview;

        public void OpenTransaction(DateTime businessDate, DateTime dt, JRNL_TransactionType type, int? amountInCents, string receiptNumber, string languageCode = "EN")
        {
            lock (_lock)
            {
                _opened = dt;
                _transaction = new XElement("Transaction",
                    new XAttribute("id", Guid.NewGuid().ToString("N")),
                    new XAttribute("TransactionType", type),
                    DateAttributes(dt),
                    new XElement(XmlNames.TryGetValue(type, out var name) ? name : "Unknown",
                        new XAttribute("AmountInCents", amountInCents ?? -1),
                        new XAttribute("TransactionID", receiptNumber ?? ""),
                        new XAttribute("BusinessDate", businessDate.ToString("yyyyMMdd")),
                        new XAttribute("Language", languageCode ?? "")));
            }
            _preview?.OpenTransaction(businessDate, dt, type, amountInCents, receiptNumber, languageCode);
        }

        public void CloseTransaction(DateTime dt, string result, int? amountInCents = null, string receiptNumber = null)
        {
            lock (_lock)
            {
                if (_transaction != null)
                {
                    _transaction.Add(new XElement("Result", result ?? "",
                        new XAttribute("ReceiptNumber", receiptNumber ?? ""),
                        new XAttribute("AmountInCents", amountInCents ?? -1),
                        DateAttributes(dt)));
                    Write(_transaction, _opened);
                    _transaction = null;
                }
            }
            _preview?.CloseTransaction(dt, result, amountInCents, receiptNumber);
        }

        public void DisplayText(DateTime dt, string text, JournalIcons icon = JournalIcons.Info)
        {
            lock (_lock)
                _transaction?.Add(new XElement("DisplayText", new XAttribute("Data", text ?? ""), DateAttributes(dt)));
            _preview?.DisplayText(dt, text, icon);
        }

        public void PrintReceipt(DateTime dt, ReceiptType type, IEnumerable<PrintLine> lines)
        {
            lock (_lock)
            {
                _transaction?.Add(new XElement("Receipt", new XAttribute("Type", type), DateAttributes(dt)),
                    lines.Select(l => new XElement("PrintLine", new XAttribute("Data", l.Value ?? ""))),
                    new XElement("EndReceipt"));
            }
            _preview?.PrintReceipt(dt, type, lines);
        }

        private static object[] DateAttributes(DateTime dt)
        {
            return new object[] { new XAttribute("Date", dt.ToString("yyyyMMdd")), new XAttribute("Time", dt.ToString("HHmmss")) };
        }

        /// <summary>
        /// Weeks are numbered as JournalTransaction.Load numbers them.
        /// </summary>
        private void Write(XElement transaction, DateTime dt)
        {
            var week = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Sunday);
            var file = Path.Combine(_folder, dt.ToString("yyyyMM") + week.ToString("D2") + ".journal.xml");
            try
            {
                var journal = File.Exists(file) ? XElement.Load(file) : new XElement("Journal");
                journal.Add(transaction);
                journal.Save(file);
            }
            catch (Exception e)
            {
                _logging?.WriteToLog("Journal: unable to write " + file, e);
            }
        }

        public void Dispose()
        {
        }
    }
}
