/*
 * Simulates a card terminal with no hardware: payments, refunds, reprints and reconciliations play
 * out as timed delays, progress messages sent through OnDisplayMessage, and made-up receipts sent
 * through OnPrintReceipt. SendPayment and SendRefund follow one pattern. The caller's token and an
 * on-screen Abort button both cancel a private token source, every delay waits on that source's
 * token, and an OperationCanceledException becomes an Aborted result from DoAbort. The receipts
 * and amount of the last payment or refund that printed are kept in fields so SendReprint can
 * print them again. IsBusy is set while an operation runs and cleared in finally blocks, while
 * Connect and Disconnect only flip Connected and raise OnStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenroNo;
using EFTServer.Terminal;
using JetBrains.Annotations;

namespace EFTServer.Terminal.Demo
{
    // Configure attribute

    [EFTTerminal(
        "Demo",
        TerminalType.Geintegreerd,
        TerminalSupport.Refund | TerminalSupport.Payment | TerminalSupport.Reprint | TerminalSupport.Reconciliation |
        TerminalSupport.ReconciliationReport)]
    public class DemoTerminal : ITerminal
    {
        // Sample reconciliation report that is printed on the demo terminal ("DM: Reconciliatie" button on the client)
        private readonly EFTReceipt _fakeReconciliation = new EFTReceipt("123", ReceiptType.MerchantReceipt,
            new List<PrintLine>
            {
                new PrintLine {Value = "RECONCILIATION"},
                new PrintLine {Value = ""},
                new PrintLine {Value = "Workstation:    demo-ws.example"},
                new PrintLine {Value = "Shift number: 3"},
                new PrintLine {Value = "First transaction: 07/10/2017 15:58"},
                new PrintLine {Value = "Last transaction:  07/10/2017 15:58"},
                new PrintLine(),
                new PrintLine {Value = "Card: Maestro"},
                new PrintLine {Value = "Payments:     1"},
                new PrintLine {Value = "Total amount: 0.01"},
            }, true);

        /// <summary>
        /// Set when SendPayment or an approved SendRefund prints its receipts. It is null until
        /// then, and while it is null SendReprint builds a made-up sale instead.
        /// </summary>
        private IEnumerable<EFTReceipt> _lastSaleReceipt;
        /// <summary>
        /// Amount in cents that SendReprint reports. It starts at 100, so a reprint before any
        /// transaction shows a total of 1.00 EUR, formatted with the current culture.
        /// </summary>
        private int _lastSaleAmount = 100;

        /// <summary>
        /// Set from the id argument of Init and passed into reconciliation reports.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// True while a payment, refund, reprint or reconciliation runs; each of those clears it in
        /// a finally block, whether it succeeds, aborts or throws.
        /// </summary>
        public bool IsBusy { get; set; }
        public RecoveryDelegate OnRecovery { private get; set; }
        /// <summary>
        /// Receives every progress message together with any buttons to show. Each call uses
        /// ?.Invoke, so when it is left unset the messages are dropped and the script still runs.
        /// </summary>
        public DisplayMessageDelegate OnDisplayMessage { private get; set; }
        /// <summary>
        /// Called once per receipt, in order. Its bool return value is not looked at.
        /// </summary>
        public PrintReceiptDelegate OnPrintReceipt { get; set; }
        public JournalPrinterDelegate OnJournalPrinter { get; set; }
        public EJournalDelegate OnEJournal { get; set; }
        public LogLineDelegate OnLogLine { get; set; }
        /// <summary>
        /// Changed only by Connect and Disconnect, and each change is followed by OnStateChanged.
        /// </summary>
        public bool Connected { get; set; }
        public Action OnStateChanged { get; set; }

        #region Receipts

        /// <summary>
        /// Builds one 40-column customer receipt for a refund of amount cents. The card number,
        /// terminal ids, AID and ATC are fixed text, and the date and time come from the local
        /// clock at build time. The layout matches FakeSaleBon except that the Type line reads
        /// REFUND and there are four trailing blank lines instead of two.
        /// </summary>
        private IEnumerable<EFTReceipt> FakeRefundBon(int amount, string reference)
        {
            // Converts cents to a two-decimal string. For example, 123456 gives "1,234.56 EUR"
            // under an English culture, because N2 also adds group separators. The result is then
            // left-padded to 21 characters.
            var total = (amount / 100M).ToString("N2") + " EUR";
            total = total.PadLeft(21);

            var dt = DateTime.Now;
            var payMethName = "unknown";

            // reference must not be null, because the Referentie line calls PadLeft on it to
            // right-align it within at least 10 characters.
            var lines = new List<PrintLine>
            {
                new PrintLine(),
                new PrintLine {Value = Helper.Receipt2Part("KOPIE KAARTHOUDER", "", 40)},
                new PrintLine {Value = Helper.Receipt2Part("", "", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Datum", $"{dt:dd/MM/yyyy}", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Tijd", $"{dt:HH:mm:ss}", 40)},
                new PrintLine {Value = ""},
                new PrintLine {Value = Helper.Receipt2Part("Kaart", "************9999", 40)},
                new PrintLine {Value = Helper.Receipt2Part("PAN seq.", "53", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Pref. name", payMethName, 40)},
                new PrintLine {Value = Helper.Receipt2Part("Kaarttype", payMethName, 40)},
                new PrintLine {Value = Helper.Receipt2Part("Betalingsmethode", payMethName, 40)},
                new PrintLine {Value = Helper.Receipt2Part("Payment variant", payMethName, 40)},
                new PrintLine {Value = Helper.Receipt2Part("Entry mode", "ICC", 40)},
                new PrintLine {Value = Helper.Receipt2Part("CVM res.", "HANDTEKENING GECONTROLEERD", 40)},
                new PrintLine {Value = ""},
                new PrintLine {Value = Helper.Receipt2Part("AID", "A000000004101001", 40)},
                new PrintLine {Value = Helper.Receipt2Part("TID", "VX820-902093978", 40)},
                new PrintLine {Value = Helper.Receipt2Part("PTID", "72195999", 40)},
                new PrintLine {Value = ""},
                new PrintLine {Value = Helper.Receipt2Part("ATC", "42", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Tender", "svTb001195989159000", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Referentie", reference.PadLeft(10, ' '), 40)},
                new PrintLine {Value = ""},
                new PrintLine {Value = Helper.Receipt2Part("Type", "REFUND", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Totaal", total, 40), Em = true},
                new PrintLine {Em = false},
                new PrintLine {Value = "GOEDGEKEURD"},
                new PrintLine(),
                new PrintLine(),
                new PrintLine(),
                new PrintLine()
            };

            // Exactly one receipt is returned. SendReprint relies on that by taking First() for
            // the receipt number.
            return new[] {new EFTReceipt(reference, ReceiptType.CustomerReceipt, lines, true)};
        }

        /// <summary>
        /// Same layout as FakeRefundBon, with Type SALE and two trailing blank lines. SendPayment
        /// calls it, and SendReprint calls it when no transaction has printed yet.
        /// </summary>
        private IEnumerable<EFTReceipt> FakeSaleBon(int amount, string reference)
        {
            var total = (amount / 100M).ToString("N2") + " EUR";
            total = total.PadLeft(21);

            var dt = DateTime.Now;
            var payMethName = "unknown";

            var lines = new List<PrintLine>
            {
                new PrintLine(),
                new PrintLine {Value = Helper.Receipt2Part("KOPIE KAARTHOUDER", "", 40)},
                new PrintLine {Value = Helper.Receipt2Part("", "", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Datum", $"{dt:dd/MM/yyyy}", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Tijd", $"{dt:HH:mm:ss}", 40)},
                new PrintLine {Value = ""},
                new PrintLine {Value = Helper.Receipt2Part("Kaart", "************9999", 40)},
                new PrintLine {Value = Helper.Receipt2Part("PAN seq.", "53", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Pref. name", payMethName, 40)},
                new PrintLine {Value = Helper.Receipt2Part("Kaarttype", payMethName, 40)},
                new PrintLine {Value = Helper.Receipt2Part("Betalingsmethode", payMethName, 40)},
                new PrintLine {Value = Helper.Receipt2Part("Payment variant", payMethName, 40)},
                new PrintLine {Value = Helper.Receipt2Part("Entry mode", "ICC", 40)},
                new PrintLine {Value = Helper.Receipt2Part("CVM res.", "HANDTEKENING GECONTROLEERD", 40)},
                new PrintLine {Value = ""},
                new PrintLine {Value = Helper.Receipt2Part("AID", "A000000004101001", 40)},
                new PrintLine {Value = Helper.Receipt2Part("TID", "VX820-902093978", 40)},
                new PrintLine {Value = Helper.Receipt2Part("PTID", "72195999", 40)},
                new PrintLine {Value = ""},
                new PrintLine {Value = Helper.Receipt2Part("ATC", "42", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Tender", "svTb001195989159000", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Referentie", reference.PadLeft(10, ' '), 40)},
                new PrintLine {Value = ""},
                new PrintLine {Value = Helper.Receipt2Part("Type", "SALE", 40)},
                new PrintLine {Value = Helper.Receipt2Part("Totaal", total, 40), Em = true},
                new PrintLine {Em = false},
                new PrintLine {Value = "GOEDGEKEURD"},
                new PrintLine(),
                new PrintLine()
            };

            return new[] {new EFTReceipt(reference, ReceiptType.CustomerReceipt, lines, true)};
        }

        #endregion

        #region Webservie callbacks

        public void WebCallback(string json)
        {
            // nothing to do in this demo interface
        }
        #endregion

        /// <summary>
        /// Runs on a thread-pool thread and prints the remembered receipts again, or a made-up sale
        /// with reference "123" when no payment or refund has printed yet.
        /// </summary>
        public Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken token)
        {
            return Task.Run(() =>
            {
                try
                {
                    IsBusy = true;
                    // The fallback is built fresh on every call with the current time and is not
                    // stored, so two reprints before any sale show different times.
                    var lines = _lastSaleReceipt ?? FakeSaleBon(_lastSaleAmount, "123");
                    foreach (var line in lines) OnPrintReceipt?.Invoke(this, line);
                    // Reports the remembered amount and the first receipt's number. After a refund
                    // this reprints the refund receipt, still with Success and LetOSDecide.
                    return new TransactionResult(TransactionResultEnum.Success, "", lines.First().ReceiptNumber, _lastSaleAmount, lines, CardType.LetOSDecide);
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Completes at once with the bucket's shift number as text and this terminal's Id. Nothing
        /// is printed and IsBusy is not touched.
        /// </summary>
        public Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken token)
        {
            return Task.FromResult(new ReconciliationReport(bucket.ShiftNumber.ToString(), Id));
        }
        /// <summary>
        /// Prints the fixed sample report and reports Success under the bucket's receipt number,
        /// with a null amount and CardType.Unknown. The sample shows the same shift and totals
        /// whatever the bucket holds.
        /// </summary>
        public Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken token)
        {
            return Task.Run(() =>
            {
                try
                {
                    IsBusy = true;
                    OnPrintReceipt?.Invoke(this, _fakeReconciliation);
                    return new TransactionResult(TransactionResultEnum.Success, "", bucket.ReceiptNumber, null,
                        _fakeReconciliation, CardType.Unknown);
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Plays a fixed script of 14 seconds of delays (1+2+2+1+2+3+3), showing each step with the
        /// Abort button. It then prints a sale receipt for amountInCents, using the bucket's
        /// receipt number as reference.
        /// </summary>
        public async Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken token)
        {
            try
            {
                // A private source lets both the caller's token, through Register below, and the
                // Abort button cancel the same delays.
                var cancelationTokenSource = new CancellationTokenSource();
                var abortToken = cancelationTokenSource.Token;

                // The registration is removed when the using block ends, so cancelling the
                // caller's token after the payment has finished no longer reaches this source.
                using (token.Register(() => cancelationTokenSource.Cancel()))
                {
                    IsBusy = true;

                    // Pressing Abort cancels the private source. The pending Task.Delay then
                    // throws, and the OperationCanceledException handler below returns DoAbort.
                    var abortButton = new EFTButton(EFTButtonPosition.Left, "Abort", _ =>
                    {
                        cancelationTokenSource.Cancel();
                    }, 180, false, true);

                    // Every delay waits on abortToken, so a cancel during any of them ends the
                    // script at once, with no receipt printed.
                    await Task.Delay(1 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Transaction started.", null, abortButton);
                    await Task.Delay(2 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Card inserted.", null, abortButton);
                    OnDisplayMessage?.Invoke(this, "Waiting for payment method selection.", null, abortButton);
                    await Task.Delay(2 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Payment application selected.", null, abortButton);
                    await Task.Delay(1 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Waiting for PIN.", null, abortButton);
                    await Task.Delay(2 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Entering PIN.", null, abortButton);
                    await Task.Delay(3 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "PIN was entered.", null, abortButton);

                    // Last cancellable point: no await follows, so a cancel arriving after this
                    // delay does not stop the receipt from being stored and printed.
                    await Task.Delay(3 * 1000, abortToken).ConfigureAwait(false);

                    var lines = FakeSaleBon(amountInCents, bucket.ReceiptNumber);
                    // Stored before printing so that SendReprint repeats exactly these receipts
                    // and this amount.
                    _lastSaleReceipt = lines;
                    _lastSaleAmount = amountInCents;

                    foreach (var line in lines) OnPrintReceipt?.Invoke(this, line);

                    OnDisplayMessage?.Invoke(this, "Receipt printed.", null);

                    // The result can only be Aborted here when cancellation came after the last
                    // delay; in that case the receipt has already been printed and remembered.
                    return new TransactionResult(abortToken.IsCancellationRequested
                            ? TransactionResultEnum.Aborted
                            : TransactionResultEnum.Success, "", bucket.ReceiptNumber, amountInCents, lines,
                        CardType.LetOSDecide);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached on a cancel from either the caller's token or the Abort button. The
                // last-sale fields keep their earlier values.
                return DoAbort(bucket.ReceiptNumber, amountInCents);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds the Aborted result shared by payment and refund, carrying the requested amount
        /// and CardType.Unknown; this constructor overload takes no receipts.
        /// </summary>
        TransactionResult DoAbort(string receiptNumber, int amountInCents) =>
            new TransactionResult(TransactionResultEnum.Aborted, "Transaction aborted.", receiptNumber,
                amountInCents, CardType.Unknown);

        /// <summary>
        /// Follows the SendPayment script up to application selection (7 seconds of delays), then
        /// shows Abort, Deny and Approve and waits until one of them is pressed. Approve prints a
        /// refund receipt and reports Success, Deny reports Failed, and Abort or the caller's token
        /// reports Aborted.
        /// </summary>
        public async Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken token)
        {
            try
            {
                var cancelationTokenSource = new CancellationTokenSource();
                var abortToken = cancelationTokenSource.Token;

                using (token.Register(() => cancelationTokenSource.Cancel()))
                {
                    IsBusy = true;

                    var abortButton = new EFTButton(EFTButtonPosition.Left, "Abort", _ =>
                    {
                        cancelationTokenSource.Cancel();
                    }, 180, false, true);

                    await Task.Delay(1 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Transaction started.", null, abortButton);
                    await Task.Delay(2 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Card inserted.", null, abortButton);
                    OnDisplayMessage?.Invoke(this, "Waiting for payment method selection.", null, abortButton);
                    await Task.Delay(2 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Payment application selected.", null, abortButton);

                    await Task.Delay(1 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Shopper signature requested.", null, abortButton);
                    await Task.Delay(1 * 1000, abortToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Please verify the signature.", null, abortButton);

                    // Add deny and accept buttons
                    var result = EFTButtonPosition.Left;
                    // Signalled by the Deny or Approve handler after it has written its position
                    // into result. result starts at Left and only those two handlers change it.
                    var ev = new AsyncAutoResetEvent(false);

                    // IButton documents 0 as no timeout, so the Abort button shown beside Deny and
                    // Approve does not expire while the signature is checked.
                    abortButton.Timeout = 0; // no timeout

                    // Deny sits in the middle. Pressing it stores Middle, which does not match the
                    // Right check below and so leads to the Failed result.
                    var denyButton = new EFTButton(EFTButtonPosition.Middle, "Deny",
                        b =>
                        {
                            result = b.Position;
                            ev.Set(false);
                        }, 0, false, true);

                    // Approve sits on the right, and only a Right result leads to printing.
                    var acceptButton = new EFTButton(EFTButtonPosition.Right, "Aprove",
                        b =>
                        {
                            result = b.Position;
                            ev.Set(false);
                        }, 5, true, false);

                    OnDisplayMessage?.Invoke(this, "Please verify the signature", null, abortButton, denyButton,
                        acceptButton);

                    // The empty catch takes the cancellation thrown by WaitOne, so the
                    // IsCancellationRequested check below can turn an abort into DoAbort.
                    try
                    {
                        await ev.WaitOne(abortToken).ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    // could also be that the abort button was pressed
                    if (abortToken.IsCancellationRequested)
                        return DoAbort(bucket.ReceiptNumber, amountInCents);

                    // Approve was pressed: two more cancellable one-second delays, then the refund
                    // receipt is stored for SendReprint and printed, as in SendPayment.
                    if (result == EFTButtonPosition.Right)
                    {
                        await Task.Delay(1 * 1000, abortToken).ConfigureAwait(false);
                        OnDisplayMessage?.Invoke(this, "Signature confirmed.", null);

                        await Task.Delay(1 * 1000, abortToken).ConfigureAwait(false);
                        var lines = FakeRefundBon(amountInCents, bucket.ReceiptNumber);
                        _lastSaleReceipt = lines;
                        _lastSaleAmount = amountInCents;

                        foreach (var line in lines) OnPrintReceipt?.Invoke(this, line);

                        OnDisplayMessage?.Invoke(this, "Receipt printed.", null);
                        return new TransactionResult(abortToken.IsCancellationRequested
                                ? TransactionResultEnum.Aborted
                                : TransactionResultEnum.Success, "Transaction approved.",
                            bucket.ReceiptNumber, amountInCents, lines,
                            CardType.LetOSDecide);
                    }

                    // Deny was pressed: Failed with no receipts, and the last-sale fields are left
                    // unchanged.
                    return new TransactionResult(TransactionResultEnum.Failed, "Signature denied.",
                        bucket.ReceiptNumber, amountInCents, CardType.LetOSDecide);
                }
            }
            catch (OperationCanceledException)
            {
                return DoAbort(bucket.ReceiptNumber, amountInCents);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns a single fixed line naming the demo terminal.
        /// </summary>
        public Task<List<string>> TerminalInfo(CancellationToken abortToken)
        {
            return Task.FromResult(new List<string>
            {
                "Demo Terminal"
            });
        }

        /// <summary>
        /// Only id is kept. The socket creator, configuration, environment flag and host are not
        /// stored, and the result is true.
        /// </summary>
        public Task<bool> Init(string id, ISocketCreator socketCreator, IConfiguration configuration, bool testEnvironment, ITerminalHost host)
        {
            Id = id;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Raises OnStateChanged on every call, even when the terminal is already disconnected, and
        /// completes synchronously with true.
        /// </summary>
        public Task<bool> Disconnect()
        {
            Connected = false;

            OnStateChanged?.Invoke();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Raises OnStateChanged on every call, even when the terminal is already connected, and
        /// completes synchronously with true.
        /// </summary>
        public Task<bool> Connect(CancellationToken token)
        {
            Connected = true;

            OnStateChanged?.Invoke();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Disposing raises OnStateChanged once more through Disconnect. Wait returns at once
        /// because Disconnect hands back a task that is already completed.
        /// </summary>
        public void Dispose()
        {
            Disconnect().Wait();
        }
    }
}
