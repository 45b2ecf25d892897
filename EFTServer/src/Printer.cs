/*
 * Writes receipt lines as job files into a configured folder and mirrors them to an
 * IPrinterPreview. PrintReceipt first removes leftover temporary files, refreshes the preview,
 * then writes the job under a {DeleteThis} prefix and renames it to an eft or tr prefix once fully
 * written. The prefix separates integrated customer receipts from all other receipts.
 * DeleteAllPrintJobs removes finished jobs of both prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EFTServer.Terminal;
using System.IO;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace EFTServer
{
    // ReSharper disable once InheritdocConsiderUsage
    public class Printer : IPrinter, IDisposable
    {
        /// <summary>
        /// Read once per process from the app config's WinprintFolder setting, with a fallback
        /// path. It must end with a path separator because job paths are built by plain
        /// concatenation.
        /// </summary>
        private static readonly string WinprintFolder = System.Configuration.ConfigurationManager.AppSettings["WinprintFolder"] ?? @"C:\WinPrint\OPOS\";

        private readonly bool _integratedReceiptAllowed;
        ILogging Logging;


        public IPrinterPreview Preview { get; }

        public bool PrinterReady => true;

        public Printer(bool integratedReceiptAllowed, IPrinterPreview preview, ILogging logging)
        {
            Logging = logging;
            Logging.WriteToLog($"Printer: Init(integratedReceiptAllowed={integratedReceiptAllowed})");
            Preview = preview;
            _integratedReceiptAllowed = integratedReceiptAllowed;
        }

        /// <summary>
        ///     Print a message from the terminal
        /// </summary>
        public void PrintReceipt(ReceiptType receiptType, bool useIntegratedReceipt, IEnumerable<PrintLine> lines,
            string receiptNumber, bool required, bool checkForPrinterReady = false, bool waitUntilPrinterReady = false,
            bool clearScreenOutput = true)
        {
            // A null sequence becomes an empty list, which yields no job file; the copy also keeps
            // the caller's sequence from being enumerated more than once.
            var receiptLines = lines != null ? new List<PrintLine>(lines) : new List<PrintLine>();
            Logging.WriteToLog($"Printer: Printing {receiptType}: "
                               + receiptNumber + "| "
                               + receiptLines.Count + " lines, "
                               + (useIntegratedReceipt ? " Integrated" : " Seperate"));

            // An empty number is replaced so job file names always have a number part.
            if (string.IsNullOrEmpty(receiptNumber))
                receiptNumber = "124";

            Directory.CreateDirectory(WinprintFolder);

            // Clears {DeleteThis} files left by an earlier interrupted job before this job creates
            // its own.
            RemoveTemporaryFiles();

            if (checkForPrinterReady && !PrinterReady)
            {
                Logging.WriteToLog("Printer Error: Printer not ready");
                throw new ApplicationException(
                    "Last print job hasn't been printed yet. Please use IsPrinterReady before calling Begin() {717675DF-C666-4fa6-89F5-B9B13BD597FE}");
            }

            if (clearScreenOutput)
                Preview.ClearLines();

            var jobLines = receiptLines.Select(l => l.Value).ToList();

            Logging.WriteToLog("Printer: Showing print preview");
            Preview.PrintReceipt(receiptType, receiptLines, receiptNumber);

            if (waitUntilPrinterReady)
                WaitUntilPrinterReady(5000);

            // For example, folder C:\WinPrint\OPOS\ and number 42 give
            // C:\WinPrint\OPOS\{DeleteThis}42.<32 hex digits>. The Guid keeps jobs with the same
            // number apart, and the doubled braces emit literal braces.
            var sJob = string.Format("{0}{{DeleteThis}}{1}.{2:N}",
                WinprintFolder, receiptNumber, Guid.NewGuid());

            if (jobLines.Count > 0)
            {
                Logging.WriteToLog("Printer: Creating printjob " + sJob);
                // Written in code page 850 under the temporary name, so a half-written file never
                // carries a final prefix.
                File.WriteAllLines(sJob, jobLines, Encoding.GetEncoding(850));

                // Only customer receipts get the eft prefix, and only when integrated receipts are
                // both allowed by configuration and requested for this call; everything else gets
                // tr.
                var bEFTReceipt = (_integratedReceiptAllowed && useIntegratedReceipt &&
                                   receiptType == ReceiptType.CustomerReceipt);
                var sNewJob = sJob.Replace("{DeleteThis}", bEFTReceipt ? "eft" : "tr");
                Logging.WriteToLog("Printer: Moving printjob to: " + sNewJob);
                File.Move(sJob, sNewJob);
            }
            else
            {
                File.Delete(sJob);
            }
            
            jobLines.Clear();
            ReleasePrintJob();
        }

        void RemoveTemporaryFiles()
        {
            Logging.WriteToLog("Printer: RemoveTemporaryFiles");
            string[] files = Directory.GetFiles(WinprintFolder, "{DeleteThis}*");
            foreach (string file in files)
            {
                Logging.WriteToLog("Printer: Removing temporary printjob " + file);
                // Retries up to five times, 250 ms apart, while the file still exists; a file
                // still locked after that is left in place.
                for (int i = 0; File.Exists(file) && i < 5; i++)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(250);
                    }
                }
            }
        }

        public void ReleasePrintJob()
        {
        }

        /// <summary>
        /// Polls every 100 ms, pumping Windows messages so the UI keeps responding, until the
        /// printer is ready or the timeout passes; the final state is returned.
        /// </summary>
        public bool WaitUntilPrinterReady(uint uTimeoutMilliseconds)
        {
            Logging.WriteToLog("WaitUntilPrinterReady: " + uTimeoutMilliseconds);
            var uStopTime = DateTime.Now + TimeSpan.FromMilliseconds(uTimeoutMilliseconds);
            while (!PrinterReady && DateTime.Now <= uStopTime)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Logging.WriteToLog("PrinterReady: " + PrinterReady);
            return PrinterReady;
        }

        public void DeleteAllPrintJobs()
        {
            Logging.WriteToLog("Printer: DeleteAllPrintJobs");
            // Deletes finished jobs with either prefix. There is no retry here, so a locked file
            // throws to the caller.
            string[] files = Directory.GetFiles(WinprintFolder, "tr*");
            foreach (string file in files)
            {
                Logging.WriteToLog("Printer: Removing " + file);
                File.Delete(file);
            }
            files = Directory.GetFiles(WinprintFolder, "eft*");
            foreach (string file in files)
            {
                Logging.WriteToLog("Printer: Removing " + file);
                File.Delete(file);
            }
        }

        public void Dispose()
        {
        }
    }
}
