/*
 * Turns journal XML into transaction objects. Load picks the weekly journal files in a folder
 * whose numeric names fall between those built from the start and end dates, reads every
 * Transaction element in them and returns the transactions sorted by time. The constructor walks
 * all descendants of one Transaction in document order. It takes the amount and receipt number
 * from the transaction element, groups print lines into receipts between Receipt and EndReceipt
 * markers, and collects display texts and the result.
 */
using EFTServer.Terminal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace EFTServer
{
   public class JournalTransaction
   {
      public JournalTransaction(XElement xmlTransaction)
      {
         Id = xmlTransaction?.Attribute("id")?.Value;

         var sType = xmlTransaction?.Attribute("TransactionType")?.Value;
         Type = ParseTransactionType(sType);

         var sDate = xmlTransaction?.Attribute("Date")?.Value;
         var sTime = xmlTransaction?.Attribute("Time")?.Value;
         DateTime = StringToDateTime(sDate, sTime);

         ReceiptType receiptType = ReceiptType.Unknown;
         var lines = new List<PrintLine>();

         // A null element yields an empty list, so the loop is skipped and the receipt and message
         // lists stay empty.
         var allElements = xmlTransaction?.Descendants() ?? new List<XElement>();

         foreach (var element in allElements)
         {
            // Each element's own Date and Time are used, and StringToDateTime supplies defaults
            // when they are missing.
            var transactionDateTime = StringToDateTime(element.Attribute("Date")?.Value, element.Attribute("Time")?.Value);
            string xmlName = element?.Name.ToString();

            // An element whose name maps in Journal.XmlNames to a type other than TT_UNKNOWN is
            // taken as the transaction element; if several occur, the last one's values win.
            if (Journal.XmlNames
               .Where(kvp => kvp.Value == xmlName)
               .Select(kvp => kvp.Key)
               .FirstOrDefault() != JRNL_TransactionType.TT_UNKNOWN)
            {
               // Transaction
               if (int.TryParse(element.Attribute("AmountInCents")?.Value, out var amountInCents))
               {
                  // A value of -1 means no amount and becomes null; a non-numeric value leaves the
                  // amount as it was.
                  AmountInCents = amountInCents == -1 ? (int?)null : amountInCents;
               }

               ReceiptNumber = element.Attribute("TransactionID")?.Value;
            }
            else
            {
               switch (xmlName)
               {
                  case "Receipt":
                  {
                     var value = element.Attribute("Type")?.Value;
                     // A missing or unknown Type falls back to Unknown. The type then applies to
                     // every following print line until the next Receipt element, even after an
                     // EndReceipt.
                     if (!Enum.TryParse(value, out receiptType))
                     {
                        receiptType = ReceiptType.Unknown;
                     }

                     break;
                  }
                  case "EndReceipt":
                     Receipts.Add(new Tuple<ReceiptType, IEnumerable<PrintLine>>(receiptType, lines));
                     // A fresh list is started so the receipt just stored keeps only its own
                     // lines.
                     lines = new List<PrintLine>();
                     break;
                  case "DisplayText":
                     DisplayMessages.Add(new Tuple<DateTime, string>(transactionDateTime, element.Attribute("Data")?.Value));
                     break;
                  case "PrintLine":
                     lines.Add(new PrintLine(element.Attribute("Data")?.Value, false, false, false));
                     break;
                  case "Result":
                     Result = new ResultClass(element);
                     break;
               }
            }
         }

         // Print lines after the last EndReceipt, or when no EndReceipt exists, still form a
         // receipt with the last type seen.
         if (lines.Count > 0)
         {
            Receipts.Add(new Tuple<ReceiptType, IEnumerable<PrintLine>>(receiptType, lines));
         }
      }

      /// <summary>
      /// The date is read as yyyyMMdd and the time as HHmmss, so "20240309" and "143005" give
      /// 2024-03-09 14:30:05. A missing part keeps its default, and with neither part the result is
      /// 2000-01-01 01:00:00. Strings that are too short or contain non-digits throw.
      /// </summary>
      private DateTime StringToDateTime(string sDate, string sTime)
      {
         string sYear = "2000";
         string sMonth = "1";
         string sDay = "1";

         string sHour = "1";
         string sMinute = "0";
         string sSecond = "0";

         if (!string.IsNullOrWhiteSpace(sDate))
         {
            sYear = sDate.Substring(0, 4);
            sMonth = sDate.Substring(4, 2);
            sDay = sDate.Substring(6, 2);
         }

         if (!string.IsNullOrWhiteSpace(sTime))
         {
            sHour = sTime.Substring(0, 2);
            sMinute = sTime.Substring(2, 2);
            sSecond = sTime.Substring(4, 2);
         }

         return new DateTime(int.Parse(sYear), int.Parse(sMonth), int.Parse(sDay), int.Parse(sHour), int.Parse(sMinute), int.Parse(sSecond));
      }

      private static JRNL_TransactionType ParseTransactionType(string sString) =>
            Enum.TryParse(sString, true, out JRNL_TransactionType result) ? result : JRNL_TransactionType.TT_UNKNOWN;

      /// <summary>
      /// File names are yyyyMM followed by a two-digit week number, e.g. week 9 of March 2024 is
      /// 20240309. Only files whose number lies between those built from start and end are read;
      /// early January days still in week 52 or 53 of the year before count as week 0.
      /// </summary>
      public static IEnumerable<JournalTransaction> Load(string sFilePath, DateTime start, DateTime end)
      {
         var currCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
         var cal = currCulture.Calendar;
         var calendarWeekRule = CalendarWeekRule.FirstFourDayWeek;
         var firstDayOfWeek = DayOfWeek.Sunday;

         // Week numbers come from the current thread culture's calendar, using four-day first
         // weeks that start on Sunday.
         int week = cal.GetWeekOfYear(start, calendarWeekRule, firstDayOfWeek);
         int weekend = cal.GetWeekOfYear(end, calendarWeekRule, firstDayOfWeek);

         // A January file numbered with week 52 or 53 of the year before sorts before week 1.
         Func<int, int> key = fn => fn / 100 % 100 == 1 && fn % 100 > 50 ? fn - fn % 100 : fn;
         // For example, a start of 2024-03-09 in week 10 gives 20240310.
         var startFn = key(int.Parse(start.ToString("yyyyMM") + week.ToString("D2")));
         var endFn = key(int.Parse(end.ToString("yyyyMM") + weekend.ToString("D2")));

         var transactions = new List<JournalTransaction>();

         var files = Directory.GetFiles(sFilePath, "????????.journal.xml")
                .Where(f =>
                {
                   string fn = Path.GetFileName(f);
                   var dotIndex = fn.IndexOf(".", StringComparison.Ordinal);
                   // The name filter allows any eight characters, so a name that is not numeric
                   // is passed over.
                   if (!int.TryParse(fn.Substring(0, dotIndex), out var fileName)) return false;
                   // Both sides pass through key, so a file named 20240152 compares as 20240100
                   // and sorts before week 1 of January 2024.
                   return ((key(fileName) >= startFn) && (key(fileName) <= endFn));
                })
                .OrderByDescending(o => o);

         // Files are read in descending name order, but the sort at the end fixes the final order.
         foreach (string file in files)
         {
            try
            {
               // A file that fails to open or parse is skipped, and the remaining files are still
               // read.
               using (XmlReader r = XmlReader.Create(file))
               {
                  var xmlJournal = XElement.Load(r);
                  transactions.AddRange(xmlJournal.Descendants("Transaction").Select(xml => new JournalTransaction(xml)));
               }
            }
            catch (Exception)
            {
               // ignore
            }
         }

         // OrderBy is stable, so transactions with equal times keep their file and document order.
         return transactions.OrderBy(t => t.DateTime);
      }

      /// <summary>
      /// Holds a Result element's text, its ReceiptNumber attribute and its amount, where -1 means
      /// no amount.
      /// </summary>
      public class ResultClass
      {
         private readonly int? _amountInCents;

         public ResultClass(XElement xmlResult)
         {
            // A null element gives a fixed placeholder text, and a null receipt number and amount.
            Result = xmlResult?.Value ?? "Unkown";
            ReceiptNumber = xmlResult?.Attribute("ReceiptNumber")?.Value;

            _amountInCents = null;
            if (int.TryParse(xmlResult?.Attribute("AmountInCents")?.Value, out var amountInCents))
            {
               _amountInCents = amountInCents == -1 ? (int?) null : amountInCents;
            }
         }

         public string Result { get; }
         public string ReceiptNumber { get; }
         public int? AmountInCents => _amountInCents;
      }

      public string Id { get; }
      public JRNL_TransactionType Type { get; }
      public DateTime DateTime { get; }
      public string ReceiptNumber { get; }
      public int? AmountInCents { get; }
      public ResultClass Result { get; }
      public List<Tuple<ReceiptType, IEnumerable<PrintLine>>> Receipts { get; } = new List<Tuple<ReceiptType, IEnumerable<PrintLine>>>();
      public List<Tuple<DateTime, string>> DisplayMessages { get; } = new List<Tuple<DateTime, string>>();
   }
}
