/*
 * Shows a terminal's transaction journal as rows in a Windows Forms list, one row per event. Every
 * row goes through AddRow, which hands the row-building work to ThreadSafe.InvokeOnMainThread with
 * this control and then scrolls to the newest row. OpenTransaction writes a start row chosen by
 * transaction type, and CloseTransaction writes a result row plus a blank separator row.
 * DisplayText adds free text on one row, and ClearLines empties the list.
 */
using System;
using EFTServer.Terminal;
using System.Collections.Generic;
using System.Windows.Forms;
using EFTServer;
// ReSharper disable PossibleNullReferenceException

namespace EFTServer
{
    /// <summary>
    /// The same instance serves as the journal and, through Preview, as its own preview.
    /// </summary>
    public class JournalControl : ListView, IJournalPreview, IJournal
    {
        /// <summary>
        /// Set from the businessDate argument each time OpenTransaction runs.
        /// </summary>
        private DateTime _businessDate;
        /// <summary>
        /// The icon value is cast to an int and used as the image index. With JournalIcons.None the
        /// row gets no image and no time cell, so sText lands in the second column rather than the
        /// third. A time of 9:05:03 becomes "09:05:03" through the two-digit left padding.
        /// </summary>
        void AddRow(JournalIcons nIcon, DateTime dateTime, string sText)
        {
            ThreadSafe.InvokeOnMainThread(this, () =>
                                                                {
                                                                    ListViewItem item;
                                                                    if (nIcon != JournalIcons.None)
                                                                    {
                                                                        item =
                                                                            Items.Add("",
                                                                                      (int)nIcon);
                                                                        item.SubItems.Add(dateTime.Hour.ToString().PadLeft(2, '0') + ":" + dateTime.Minute.ToString().PadLeft(2, '0') + ":" + dateTime.Second.ToString().PadLeft(2, '0'));
                                                                    }
                                                                    else
                                                                        item = Items.Add("");
                                                                    item.SubItems.Add(sText);
                                                                    // Scrolls the list so that the row just added is in
                                                                    // view.
                                                                    EnsureVisible(Items.Count - 1);
                                                                });
        }


        #region IJournal Members

        /// <summary>
        /// Returns this control, so preview calls reach the same list.
        /// </summary>
        public IJournalPreview Preview => this;

        public void OpenTransaction(DateTime businessDate, DateTime dt, JRNL_TransactionType type, int? amountInCents, string receiptNumber, string languageCode = "EN")
        {
            _businessDate = businessDate;
            // Only the listed types add a row, and any other type adds nothing. Payment, refund
            // and cancellation fill their format with the receipt number and amount. A null amount
            // formats as an empty string.
            switch (type)
            {
                case JRNL_TransactionType.TT_PAYMENT:
                    {
                        AddRow(JournalIcons.GreenArrow, dt, string.Format(strings.JOURNAL_BEGIN_PAYMENT, receiptNumber, amountInCents));
                        break;
                    }
                case JRNL_TransactionType.TT_REFUND:
                    {
                        AddRow(JournalIcons.GreenArrow, dt, string.Format(strings.JOURNAL_BEGIN_REFUND, receiptNumber, amountInCents));
                        break;
                    }
                case JRNL_TransactionType.TT_CANCELATION:
                    {
                        AddRow(JournalIcons.GreenArrow, dt, string.Format(strings.JOURNAL_BEGIN_CANCELATION, receiptNumber, amountInCents));
                        break;
                    }
                case JRNL_TransactionType.TT_REPRINT:
                    {
                        AddRow(JournalIcons.Printer, dt, strings.JOURNAL_BEGIN_REPRINT);
                        break;
                    }
                case JRNL_TransactionType.TT_SUMMARY_REPORT:
                    {
                        AddRow(JournalIcons.Document, dt, strings.JOURNAL_BEGIN_SUMMARY_REPORT);
                        break;
                    }
                case JRNL_TransactionType.TT_LIST_UNSEND_TRANSACTIONS:
                    {
                        AddRow(JournalIcons.Notepad, dt, strings.JOURNAL_BEGIN_LIST_UNSEND_TRANSACTIONS);
                        break;
                    }
                case JRNL_TransactionType.TT_DIAGNOSIS:
                    {
                        AddRow(JournalIcons.Notepad, dt, strings.JOURNAL_BEGIN_DIAGNOSIS);
                        break;
                    }
                case JRNL_TransactionType.TT_TEST_HOSTCONNECTION:
                    {
                        AddRow(JournalIcons.Notepad, dt, strings.JOURNAL_BEGIN_TEST_HOSTCONNECTION);
                        break;
                    }
                case JRNL_TransactionType.TT_INIT:
                    {
                        AddRow(JournalIcons.GreenPlus, dt, strings.JOURNAL_BEGIN_INIT);
                        break;
                    }
                case JRNL_TransactionType.TT_CONNECT:
                    {
                        AddRow(JournalIcons.GreenPlus, dt, strings.JOURNAL_BEGIN_CONNECT);
                        break;
                    }
                case JRNL_TransactionType.TT_DISCONNECT:
                    {
                        AddRow(JournalIcons.GreenPlus, dt, strings.JOURNAL_BEGIN_DISCONNECT);
                        break;
                    }
            }
        }

        public void CloseTransaction(DateTime dt, string sResult, int? amountInCents, string receiptNumber)
        {
            // AddRow does its own call through InvokeOnMainThread, so these calls are nested
            // inside an outer one.
            ThreadSafe.InvokeOnMainThread(this, () =>
                                                                {
                                                                    // Only a result starting with "OK" gets the OK
                                                                    // icon; a null, empty or other result gets the
                                                                    // Failed icon.
                                                                    var kind = (sResult?.StartsWith("OK") ?? false) ? JournalIcons.OK : JournalIcons.Failed;
                                                                    AddRow(kind, dt, string.Format(strings.JOURNAL_RESULT, sResult, receiptNumber, amountInCents));
                                                                    // This row has the None icon, so DateTime.Now is
                                                                    // never shown. The row stays empty and acts as a gap
                                                                    // between transactions.
                                                                    AddRow(JournalIcons.None, DateTime.Now, "");
                                                                });
        }

        public void ClearLines()
        {
            // Removes every row, including the blank separator rows.
            ThreadSafe.InvokeOnMainThread(this, () => Items.Clear());
        }

        public void DisplayText(DateTime dt, string sText, JournalIcons icon = JournalIcons.Info)
        {
            // Null or empty text adds no row at all, not even a blank one.
            if (string.IsNullOrEmpty(sText)) return;
            // Each CRLF pair becomes «, so text of several lines fits on one row. For example,
            // "A\r\nB" is shown as "A«B".
            AddRow(icon, dt, sText?.Replace("\r\n", "«") ?? "");
        }

        /// <summary>
        /// Receipt lines are accepted here but add no rows to the list.
        /// </summary>
        public void PrintReceipt(DateTime dt, ReceiptType type, IEnumerable<PrintLine> sLines)
        {
        }
        #endregion
    }
}
