/*
 * Runs the main window's jobs (payment, refund, reprint and summary report) through a
 * ProgramHarness over the demo, test and dummy terminals and over a local throwing terminal. The
 * tests check receipts, spool files, the on-screen journal and the journal written to disk. They
 * also cover shift numbering, refusal while busy, recovery of an interrupted payment, manual
 * approval, unsupported jobs, the display's default buttons and journal loading around the new
 * year. ThrowingTerminal plays a plug-in whose payment call throws, and ProgramPartsTests drives
 * FormPayment directly on the shared UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Terminal;
using EFTServer.Terminal.Demo;
using Xunit;

namespace EFTServer.Tests
{
    /// <summary>
    /// The main window's jobs through EFT joined to the program's classes.
    /// </summary>
    [Collection("program")]
    public class ProgramJobTests
    {
        /// <summary>
        /// The payment test expects a file named tr plus the receipt number, with any extension, in
        /// this folder.
        /// </summary>
        private const string Spool = "/tmp/EFTServer.Tests/WinPrint/OPOS/";

        /// <summary>
        /// Second runs from 0 to 59 and Millisecond * 10 from 0 to 9990; for example, 12:00:07.345
        /// gives BuildReceiptNumber(0, 7, 3450). Two calls in the same millisecond pass equal
        /// arguments.
        /// </summary>
        private static string NewReceiptNumber() => Helper.BuildReceiptNumber(0, DateTime.Now.Second % 100, DateTime.Now.Millisecond * 10 % 10000);

        [Fact]
        public async Task PaymentPrintsSpoolsAndJournalsTheReceipt()
        {
            using (var h = await ProgramHarness.Start(new DemoTerminal(), new Configuration(null)))
            {
                var receipt = NewReceiptNumber();
                // The 1234 cents are expected on the receipt as 12.34 EUR.
                var result = await h.Eft.StartPayment(h.Display, h.Printer, false, 1234, receipt, DateTime.Now, CancellationToken.None);

                Assert.Equal(TransactionResultEnum.Success, result.Result);
                Assert.Contains(h.ReceiptLines, l => l.Contains("12.34 EUR"));
                Assert.NotEmpty(Directory.GetFiles(Spool, "tr" + receipt + ".*"));
                Assert.Contains(h.JournalRows, r => r.StartsWith("Payment " + receipt));
                Assert.Contains("Result: OK", h.JournalRows);

                // The journal file on disk is read back for today only, and the last entry with
                // this receipt number is the one checked.
                var journal = KnownPaths.TerminalLogsPath(h.Interface);
                var written = JournalTransaction.Load(journal, DateTime.Today, DateTime.Today).Last(t => t.ReceiptNumber == receipt);
                Assert.Equal(JRNL_TransactionType.TT_PAYMENT, written.Type);
                Assert.Equal(1234, written.AmountInCents);
                Assert.StartsWith("OK", written.Result.Result);
                Assert.Contains(written.Receipts.SelectMany(r => r.Item2), l => l.Value.Contains("12.34 EUR"));
                // A range from 60 to 30 days back excludes today, so the new entry must not turn
                // up there.
                Assert.DoesNotContain(JournalTransaction.Load(journal, DateTime.Today.AddDays(-60), DateTime.Today.AddDays(-30)), t => t.ReceiptNumber == receipt);
            }
        }

        [Fact]
        public async Task ReprintAndSummaryReportOpenTheNextShift()
        {
            // Starting at shift 7 makes the step to 8 after reconciliation visible.
            var config = new Configuration(null) { ShiftNumber = 7 };
            using (var h = await ProgramHarness.Start(new DemoTerminal(), config))
            {
                var reprint = await h.Eft.Reprint(h.Display, h.Printer, NewReceiptNumber(), DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, reprint.Result);
                Assert.NotEmpty(h.ReceiptLines);
                Assert.Contains(h.JournalRows, r => r == "Reprint");

                var report = await h.Eft.PrintSummaryReport(h.Display, h.Printer, NewReceiptNumber(), null, DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, report.Result);
                Assert.Contains(h.JournalRows, r => r == "Summary report");
                Assert.True(config.ShiftReconciliated);
                Assert.Equal(7, config.ShiftNumber);

                // The payment is left running and given 500 ms to occupy EFT, so the refund
                // started meanwhile must be refused as Busy.
                var busy = h.Eft.StartPayment(h.Display, h.Printer, false, 100, NewReceiptNumber(), DateTime.Now, CancellationToken.None);
                await Task.Delay(500);
                var refused = await h.Eft.StartRefund(h.Display, h.Printer, false, 100, NewReceiptNumber(), DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Busy, refused.Result);
                Assert.Equal(TransactionResultEnum.Success, (await busy).Result);
                // The first transaction after the reconciled report opens shift 8 and clears the
                // reconciled flag.
                Assert.Equal(8, config.ShiftNumber);
                Assert.False(config.ShiftReconciliated);
            }
        }

        [Fact]
        public async Task AnInterruptedPaymentIsReprintedByTheNextTransaction()
        {
            using (var h = await ProgramHarness.Start(new DemoTerminal(), new Configuration(null)))
            {
                // Its second argument, 99, lies outside NewReceiptNumber's range of 0 to 59, so it
                // can never equal a number the tests generate.
                var interrupted = Helper.BuildReceiptNumber(0, 99, DateTime.Now.Millisecond);
                // Creating the semaphore for this receipt marks it as an interrupted payment.
                h.Semaphore.Create(interrupted);
                var result = await h.Eft.StartPayment(h.Display, h.Printer, false, 500, NewReceiptNumber(), DateTime.Now, CancellationToken.None);

                Assert.Equal(TransactionResultEnum.Success, result.Result);
                var journal = JournalTransaction.Load(KnownPaths.TerminalLogsPath(h.Interface), DateTime.Today, DateTime.Today).ToList();
                var reprint = journal.FindLastIndex(t => t.Type == JRNL_TransactionType.TT_REPRINT && t.ReceiptNumber == interrupted);
                // The reprint of the interrupted receipt must be journalled before the new
                // payment's last entry, and the semaphore must be cleared afterwards.
                Assert.True(reprint >= 0 && reprint < journal.FindLastIndex(t => t.ReceiptNumber == result.ReceiptNumber));
                Assert.False(h.Semaphore.IsSet());
            }
        }

        [Fact]
        public async Task AnUnknownResultAsksForManualApproval()
        {
            using (var h = await ProgramHarness.Start(new Terminal.Test.TestTerminal(), new Terminal.Test.Configuration(null)))
            {
                var receipt = NewReceiptNumber();
                // The payment is left unawaited while Click answers each prompt in turn; each
                // Click waits up to 30 seconds for its button.
                var payment = h.Eft.StartPayment(h.Display, h.Printer, false, 250, receipt, DateTime.Now, CancellationToken.None);
                await h.Click("OK");
                await h.Click("Unknown");
                // The position restricts the Yes match to the middle button.
                await h.Click(ConfigRes.DlgYes, EFTButtonPosition.Middle);
                var result = await payment;

                Assert.Equal(TransactionResultEnum.Success, result.Result);
                Assert.Equal(ConfigRes.ManuallyApproved, result.Message);
                Assert.Contains("Manually approved", h.ReceiptLines);
            }
        }

        [Fact]
        public async Task WithoutADisplayAFailedPaymentStaysUnknown()
        {
            // ThrowingTerminal's payment throws an IOException, and no display is passed, so no
            // prompt can be answered.
            using (var h = await ProgramHarness.Start(new ThrowingTerminal(), new Terminal.Dummy.Configuration(null)))
            {
                var payment = h.Eft.StartPayment(null, h.Printer, false, 100, NewReceiptNumber(), DateTime.Now, CancellationToken.None);
                // Requires the payment to finish within 10 seconds instead of waiting for an
                // answer.
                Assert.Same(payment, await Task.WhenAny(payment, Task.Delay(10000)));
                Assert.Equal(TransactionResultEnum.Unknown, (await payment).Result);
            }
        }

        [Fact]
        public async Task EnterAndEscKeepTheirButtonsWhileTheTimerRuns()
        {
            // Built without Start: only the display is used, so EFT is never initialised here.
            using (var h = new ProgramHarness(new DemoTerminal(), new Configuration(null)))
            {
                h.Display.ShowWindow();
                h.Display.Update("Please verify the signature", null, new EFTButton(EFTButtonPosition.Middle, "Deny", null, 0, false, true),
                    new EFTButton(EFTButtonPosition.Right, "Approve", null, 30, true, false));
                // The timed Approve button stays on screen for 1.5 seconds before the check runs
                // on the UI thread.
                await Task.Delay(1500);
                // AcceptButton is the form's Enter key button and CancelButton its Esc key button;
                // they must still be the right and middle buttons.
                Assert.True(h.Display.InvokeOnMainThread(() =>
                    h.Display.AcceptButton == h.Display.btnCustomRight.Button && h.Display.CancelButton == h.Display.btnCustomMiddle.Button));
                h.Display.HideWindow();
            }
        }

        [Fact]
        public void TheJournalOfEarlyJanuaryIsLoaded()
        {
            // 1 January 2027 is still in week 52 of 2026, 10 January in week 2.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EFTServer.Tests.Journal")).FullName;
            // The week part of the names, 52 and 02, follows the weeks named in the comment above,
            // while the leading 202701 is the same in both.
            File.WriteAllText(Path.Combine(folder, "20270152.journal.xml"), "<Journal><Transaction id=\"1 Jan\" Date=\"20270101\" Time=\"100000\" /></Journal>");
            File.WriteAllText(Path.Combine(folder, "20270102.journal.xml"), "<Journal><Transaction id=\"10 Jan\" Date=\"20270110\" Time=\"100000\" /></Journal>");
            // Load must find both files for a range from 1 to 14 January and return their entries
            // in date order.
            Assert.Equal(new[] { "1 Jan", "10 Jan" }, JournalTransaction.Load(folder, new DateTime(2027, 1, 1), new DateTime(2027, 1, 14)).Select(t => t.Id));
        }

        [Fact]
        public async Task AJobTheTerminalLacksIsNotSupported()
        {
            // EFT must abort with MethodNotSupported instead of running a summary report the dummy
            // terminal lacks.
            using (var h = await ProgramHarness.Start(new Terminal.Dummy.DummyTerminal(), new Terminal.Dummy.Configuration(null)))
            {
                var result = await h.Eft.PrintSummaryReport(h.Display, h.Printer, NewReceiptNumber(), null, DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Aborted, result.Result);
                Assert.Equal(ConfigRes.MethodNotSupported, result.Message);
            }
        }
    }

    /// <summary>
    /// A terminal whose payment fails with an exception, so that EFT asks for the result.
    /// </summary>
    [EFTTerminal("Throwing", TerminalType.Geintegreerd, TerminalSupport.Payment)]
    public class ThrowingTerminal : ITerminal
    {
        public string Id { get; set; }
        public bool IsBusy => false;
        /// <summary>
        /// Every delegate setter discards its callback, so this terminal never reports recovery,
        /// display text, journal lines or receipts.
        /// </summary>
        public RecoveryDelegate OnRecovery { set { } }
        public DisplayMessageDelegate OnDisplayMessage { set { } }
        public JournalPrinterDelegate OnJournalPrinter { set { } }
        public EJournalDelegate OnEJournal { set { } }
        public PrintReceiptDelegate OnPrintReceipt { set { } }
        public LogLineDelegate OnLogLine { set { } }
        public bool Connected => true;
        public Action OnStateChanged { get; set; }
        public void WebCallback(string json) { }
        /// <summary>
        /// The expression body throws as soon as SendPayment is called, before any Task exists, so
        /// EFT meets the exception at the call itself.
        /// </summary>
        public Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken abortToken) => throw new IOException("Line dropped");
        /// <summary>
        /// Every other job throws NotSupportedException, and the attribute declares only Payment.
        /// </summary>
        public Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken abortToken) => throw new NotSupportedException();
        public Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken abortToken) => throw new NotSupportedException();
        public Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken abortToken) => throw new NotSupportedException();
        public Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken) => throw new NotSupportedException();
        public Task<List<string>> TerminalInfo(CancellationToken abortToken) => throw new NotSupportedException();
        /// <summary>
        /// Init, Connect and Disconnect succeed at once, so Start reaches an initialised EFT
        /// without any device.
        /// </summary>
        public Task<bool> Init(string id, ZenroNo.ISocketCreator socketCreator, IConfiguration configuration, bool testEnvironment, ITerminalHost terminalHost) => Task.FromResult(true);
        public Task<bool> Connect(CancellationToken abortToken) => Task.FromResult(true);
        public Task<bool> Disconnect() => Task.FromResult(true);
        public void Dispose() { }
    }

    /// <summary>
    /// Checks FormPayment's amount parsing on its own, outside EFT.
    /// </summary>
    public class ProgramPartsTests
    {
        /// <summary>
        /// Both abc and -1 give 0, and the comma is read as the decimal separator, so 12,34 becomes
        /// 1234 cents.
        /// </summary>
        [Theory]
        [InlineData("abc", 0)]
        [InlineData("-1", 0)]
        [InlineData("12,34", 1234)]
        public void PaymentFormGivesTheAmountInCents(string text, int cents)
        {
            // On the program's UI thread, as Mono's Windows Forms wants one.
            Assert.Equal(cents, ProgramHarness.UiHost.Value.InvokeOnMainThread(() =>
            {
                using (var form = new FormPayment())
                {
                    // The form is shown so its controls are live. The single TextBox is filled and
                    // the AcceptButton is clicked as Enter would do. Amount is read before the
                    // using block disposes the form.
                    form.Show();
                    form.Controls.OfType<System.Windows.Forms.TextBox>().Single().Text = text;
                    ((System.Windows.Forms.Button) form.AcceptButton).PerformClick();
                    return form.Amount;
                }
            }));
        }
    }
}
