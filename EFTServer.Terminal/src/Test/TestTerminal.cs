/*
 * Simulates a card terminal without any device. Payment and refund walk through timed display
 * messages and on-screen buttons, while reprint and reconciliation return canned receipts at once.
 * Each transaction method sets IsBusy and clears it in a finally block. All display and print
 * output goes through delegates assigned from outside, invoked null-conditionally, so unassigned
 * handlers are skipped. In payment and refund, cancellation from the caller's token or an Abort
 * button lands on one local token source, and the resulting OperationCanceledException becomes an
 * Aborted result through DoAbort.
 */
using ZenroNo;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EFTServer.Terminal.Test
{
    /// <summary>
    /// The support flags combine refund, payment, reprint and reconciliation, and each of these has
    /// a method below that produces a result for it.
    /// </summary>
    [EFTTerminal("Test", TerminalType.Geintegreerd, TerminalSupport.Refund | TerminalSupport.Payment | TerminalSupport.Reprint | TerminalSupport.Reconciliation)]
    public class TestTerminal : ITerminal, IDisposable
    {
        #region Fake Receipts

        /// <summary>
        /// Built once per instance and shared. Every SendReconciliation call prints and returns
        /// this same object with the fixed reference "123".
        /// </summary>
        private readonly EFTReceipt _fakeReconciliation = new EFTReceipt("123", ReceiptType.MerchantReceipt, new[]
        {
            new PrintLine { Value = "RECONCILIATION" },
            new PrintLine { Value = "" },
            new PrintLine { Value = "Workstation:    WS-EXAMPLE-01" },
            new PrintLine { Value = "Shift number: 3" },
            new PrintLine { Value = "First transaction: 07/10/2017 15:58" },
            new PrintLine { Value = "Last transaction:  07/10/2017 15:58" },
            new PrintLine(),
            new PrintLine { Value = "Card: Maestro" },
            new PrintLine { Value = "Payments:     1" },
            new PrintLine { Value = "Total amount: 0.01" },
        });
        
        /// <summary>
        /// Builds a 40-column customer receipt for a refund. Only the amount and the reference
        /// vary, and every other line is fixed text. The reference is used both as the receipt
        /// reference and on the Referentie line.
        /// </summary>
        private EFTReceipt FakeRefundBon(int amount, string reference)
        {
            // Dividing by 100.0 keeps the cents that integer division would drop. For example,
            // 1234 becomes "12.34 EUR" in a culture that uses a period, since N2 follows the
            // current culture.
            string amountStr = (amount / 100.0).ToString("N2") + " EUR";
            // After the 19-character "Totaal" label, padding to 21 gives a 40-character line like
            // the fixed ones. PadLeft never truncates, so a longer amount makes the line wider.
            amountStr = amountStr.PadLeft(21);
            // The Referentie label is 30 characters and the reference is padded to 10, so "123"
            // gets seven leading spaces. Only the Totaal line sets Em true, and the line after it
            // sets Em false explicitly.
            var lines = new List<PrintLine>
            {
                new PrintLine(),
                new PrintLine(),
                new PrintLine(),
                new PrintLine(),
                new PrintLine { Value = "KOPIE KAARTHOUDER                       " },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "Datum                         24/11/2017" },
                new PrintLine { Value = "Tijd                            12:12:45" },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "Kaart                   ************9999" },
                new PrintLine { Value = "PAN seq.                              53" },
                new PrintLine { Value = "Pref. name                         mc nl" },
                new PrintLine { Value = "Kaarttype                             mc" },
                new PrintLine { Value = "Betalingsmethode                      mc" },
                new PrintLine { Value = "Payment variant                       mc" },
                new PrintLine { Value = "Entry mode                           ICC" },
                new PrintLine { Value = "CVM res.      HANDTEKENING GECONTROLEERD" },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "AID                     A000000004101001" },
                new PrintLine { Value = "TID                      VX820-902093978" },
                new PrintLine { Value = "PTID                            72195999" },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "ATC                                   42" },
                new PrintLine { Value = "Tender               svTb001195989159000" },
                new PrintLine { Value = "Referentie                    " + reference.PadLeft(10, ' ') },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "Type                              REFUND" },
                new PrintLine { Value = "Totaal             " + amountStr, Em = true },
                new PrintLine { Value = "                                        ", Em = false },
                new PrintLine { Value = "GOEDGEKEURD                             " },
                new PrintLine(),
                new PrintLine(),
                new PrintLine(),
                new PrintLine(),
            };
            // The refund receipt is typed as a customer receipt, the same as the sale receipt.
            return new EFTReceipt(reference, ReceiptType.CustomerReceipt, lines);
        }
        
        /// <summary>
        /// Uses the same layout as FakeRefundBon, adding MID, auth code and archive lines with type
        /// GOODS_SERVICES. It is used for payments and for reprints.
        /// </summary>
        private EFTReceipt FakeSaleBon(int amount, string reference)
        {
            // Uses the same cents-to-text conversion and 21-character padding as FakeRefundBon, so
            // the Totaal line stays 40 characters wide.
            string amountStr = (amount / 100.0).ToString("N2") + " EUR";
            amountStr = amountStr.PadLeft(21);
            var lines = new List<PrintLine>
            {
                new PrintLine(),
                new PrintLine(),
                new PrintLine(),
                new PrintLine(),
                new PrintLine { Value = "KOPIE KAARTHOUDER                       " },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "Datum                         18/01/2018" },
                new PrintLine { Value = "Tijd                             8:42:50" },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "Kaart                   ************9999" },
                new PrintLine { Value = "PAN seq.                              53" },
                new PrintLine { Value = "Pref. name                         mc nl" },
                new PrintLine { Value = "Kaarttype                             mc" },
                new PrintLine { Value = "Betalingsmethode                      mc" },
                new PrintLine { Value = "Payment variant                       mc" },
                new PrintLine { Value = "Entry mode                           ICC" },
                new PrintLine { Value = "CVM res.      HANDTEKENING GECONTROLEERD" },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "AID                     A000000004101001" },
                new PrintLine { Value = "MID                                 1000" },
                new PrintLine { Value = "TID                      VX820-902093978" },
                new PrintLine { Value = "PTID                            72195999" },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "Auth. code                        123456" },
                new PrintLine { Value = "ATC                                   56" },
                new PrintLine { Value = "Tender               svTb001200728564000" },
                new PrintLine { Value = "Referentie                    " + reference.PadLeft(10, ' ') },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "Type                      GOODS_SERVICES" },
                new PrintLine { Value = "Totaal             " + amountStr, Em = true },
                new PrintLine { Value = "                                        ", Em = false },
                new PrintLine { Value = "GOEDGEKEURD                             " },
                new PrintLine { Value = "                                        " },
                new PrintLine { Value = "Bewaren voor archief                    " },
                new PrintLine(),
                new PrintLine(),
            };
            return new EFTReceipt(reference, ReceiptType.CustomerReceipt, lines);
        }

        #endregion

        /// <summary>
        /// Set by Init and used as the terminal id in ReconciliationReport.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Returns a fixed one-item list immediately without consulting the abort token.
        /// </summary>
        public Task<List<string>> TerminalInfo(CancellationToken abortToken) => Task.FromResult(new List<string> { "Test Terminal" });
        public RecoveryDelegate OnRecovery { private get; set; }
        public void WebCallback(string json)
        {
        }

        /// <summary>
        /// Outside code can assign this handler, but only this class reads it. The button waits in
        /// ShowCardTypeMenu, SendPayment and SendRefund depend on it, because only the button
        /// callbacks set their wait events.
        /// </summary>
        public DisplayMessageDelegate OnDisplayMessage { private get; set; }
        /// <summary>
        /// Receives each receipt before its result is returned: sale, refund, reprint and the
        /// shared reconciliation receipt.
        /// </summary>
        public PrintReceiptDelegate OnPrintReceipt { get; set; }
        public LogLineDelegate OnLogLine { get; set; }
        /// <summary>
        /// Changed only by Connect and Disconnect, and each of them raises OnStateChanged
        /// afterwards.
        /// </summary>
        public bool Connected { get; set; }
        public Action OnStateChanged { get; set; }

        /// <summary>
        /// Ignores the bucket and the token. It always prints and returns a sale receipt for 100
        /// cents with reference "123", marked Success with a fixed card type.
        /// </summary>
        public async Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken token)
        {            

            // Task.Run moves the synchronous work onto a pool thread, so IsBusy is set and cleared
            // there.
            return await Task.Run(() =>
            {
                try
                {
                    IsBusy = true;                    
                    var receipt = FakeSaleBon(100, "123");
                    OnPrintReceipt?.Invoke(this, receipt);
                    return new TransactionResult(TransactionResultEnum.Success, "", "123", 100, receipt, CardType.CreditMASTER);
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Completes synchronously. The report carries only the bucket's shift number as text and
        /// this terminal's Id, which stays null until Init runs.
        /// </summary>
        public Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken)
        {
            return Task.FromResult(new ReconciliationReport(bucket.ShiftNumber.ToString(), Id));
        }

        /// <summary>
        /// Prints the shared reconciliation receipt and reports success under the bucket's receipt
        /// number. This result, unlike the others, passes no amount.
        /// </summary>
        public async Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                try
                {
                    IsBusy = true;
                    OnPrintReceipt?.Invoke(this, _fakeReconciliation);
                    return new TransactionResult(TransactionResultEnum.Success, ConfigRes.TransactionSuccess, bucket.ReceiptNumber, _fakeReconciliation, CardType.Unknown);
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Set at the start of each transaction method and cleared in its finally block, including
        /// on abort or exception.
        /// </summary>
        public bool IsBusy { get; set; }
        public JournalPrinterDelegate OnJournalPrinter { get; set; }
        public EJournalDelegate OnEJournal { get; set; }

        /// <summary>
        /// Lets the operator pick a CardType by paging through the enum names. Each button press
        /// changes captured state and signals the event, and the loop redraws the menu until OK
        /// ends it.
        /// </summary>
        public async Task<CardType> ShowCardTypeMenu()
        {
            // Auto-reset event: each Set releases one WaitOne, so each button press drives exactly
            // one loop iteration.
            AsyncAutoResetEvent wait = new AsyncAutoResetEvent(false);
            int position = 0;
            bool keepGoing = true;
            // The names are cycled by index and parsed back at the end, so the result is one of
            // the enum's declared names.
            string[] types = Enum.GetNames(typeof(CardType));
            while (keepGoing)
            {
                string text = "Select Card\r\n" + types[position];
                // Fresh buttons are created on each pass. Their lambdas capture position and
                // keepGoing as variables, so the loop sees the changes once the wait returns.
                EFTButton left = new EFTButton(EFTButtonPosition.Left, "<<", (b) => { position--; wait.Set(false); });
                EFTButton middle = new EFTButton(EFTButtonPosition.Middle, "OK", (b) => { keepGoing = false; wait.Set(false); });
                EFTButton right = new EFTButton(EFTButtonPosition.Right, ">>", (b) => { position++; wait.Set(false); });
                OnDisplayMessage?.Invoke(this, text, null, left, middle, right);
                await wait.WaitOne().ConfigureAwait(false);
                // Stepping past the last name wraps to the first. For example, with five names, >>
                // at index 4 gives 5, which resets to 0. Pressing << at index 0 gives -1, which is
                // set back to 0 rather than wrapping.
                if (position > types.Length - 1) position = 0;
                if (position < 0) position = 0;
            }
            return ((CardType)Enum.Parse(typeof(CardType), types[position]));
        }

        /// <summary>
        /// Simulated sale: timed progress messages, then the card-type menu, then a Yes/No/Unknown
        /// prompt whose choice becomes the result status.
        /// </summary>
        public async Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken token)
        {
            try
            {
                // Both the Abort button and the caller's token cancel this local source, so every
                // delay below watches a single token.
                CancellationTokenSource cancelationTokenSource = new CancellationTokenSource();
                CancellationToken clcToken = cancelationTokenSource.Token;
                AsyncAutoResetEvent waitSignature = new AsyncAutoResetEvent(false);
                // The registration forwards caller cancellation into the local source and is
                // removed when the using block exits.
                using (token.Register(() => cancelationTokenSource.Cancel()))
                {
                    IsBusy = true;
                    EFTButton abort = new EFTButton(EFTButtonPosition.Left, "Abort", b => { cancelationTokenSource.Cancel(); }, 180, false, true);
                    // Starts as Success and is overwritten by whichever prompt button is pressed
                    // before the wait below returns.
                    TransactionResultEnum transactionResult = TransactionResultEnum.Success;
                    // A cancelled delay throws OperationCanceledException, which the catch turns
                    // into an Aborted result.
                    await Task.Delay(1000, clcToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Transaction started.", null, abort);
                    await Task.Delay(4000, clcToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Card inserted.", null, abort);
                    // ShowCardTypeMenu takes no token, so a cancellation made while it is open
                    // surfaces at the next Task.Delay.
                    CardType cardType = await ShowCardTypeMenu().ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Payment application selected.", null, abort);
                    await Task.Delay(1000, clcToken).ConfigureAwait(false);
                    // Each button records its outcome and releases waitSignature. "Yes" is passed
                    // as the accept button, and "No" and "Yes" get a timeout of zero.
                    OnDisplayMessage?.Invoke(this, "Was payment successful?", null,
                        new EFTButton(EFTButtonPosition.Left, "Unknown", b => { transactionResult = TransactionResultEnum.Unknown; waitSignature.Set(false); }),
                        new EFTButton(EFTButtonPosition.Middle, "No", b => { transactionResult = TransactionResultEnum.Failed; waitSignature.Set(false); }, timeout: 0),
                        new EFTButton(EFTButtonPosition.Right, "Yes", b => { transactionResult = TransactionResultEnum.Success; waitSignature.Set(false); }, timeout: 0, isAcceptButton: true));

                    await waitSignature.WaitOne().ConfigureAwait(false);
                    string msg = "";
                    EFTReceipt receipt = null;
                    // Only Success prints a sale receipt, numbered with the bucket's receipt
                    // number. Failed and Unknown return a null receipt with the failure message.
                    if (transactionResult == TransactionResultEnum.Success)
                    {
                        receipt = FakeSaleBon(amountInCents, bucket.ReceiptNumber);
                        OnPrintReceipt?.Invoke(this, receipt);
                        OnDisplayMessage?.Invoke(this, "Receipt printed.");
                    } else
                    {
                        msg = ConfigRes.TransactionFailed;
                    }

                    return new TransactionResult(transactionResult, msg, bucket.ReceiptNumber, amountInCents, receipt, cardType);
                }
            }
            catch (OperationCanceledException)
            {
                // An abort reports the requested amount with CardType.Unknown, even if a card type
                // was already picked.
                return DoAbort(bucket.ReceiptNumber, amountInCents);
            }
            finally
            {
                IsBusy = false;
            }
        }
 
        /// <summary>
        /// Shared by payment and refund, this builds the Aborted result and passes no receipt.
        /// </summary>
        private TransactionResult DoAbort(string receiptNumber, int amountInCents)
        {
            return new TransactionResult(TransactionResultEnum.Aborted, ConfigRes.TransactionAborted, receiptNumber, amountInCents, CardType.Unknown);
        }

        /// <summary>
        /// Simulated refund: about nine seconds of delays (1+4+2+1+1) lead to a Deny/Aprove
        /// signature prompt. Approval prints a refund receipt, and denial returns Failed without
        /// one.
        /// </summary>
        public async Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken token)
        {
            try
            {
                CancellationTokenSource cancelationTokenSource = new CancellationTokenSource();
                CancellationToken clcToken = cancelationTokenSource.Token;
                using (token.Register(() => cancelationTokenSource.Cancel()))
                {
                    IsBusy = true;
                    EFTButton abort = new EFTButton(EFTButtonPosition.Left, "Abort", b => { cancelationTokenSource.Cancel(); }, 180, false, true);
                    await Task.Delay(1000, clcToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Transaction started.", null, abort);
                    await Task.Delay(4000, clcToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Card inserted.", null, abort);
                    OnDisplayMessage?.Invoke(this, "Waiting for payment method selection.", null, abort);
                    await Task.Delay(2000, clcToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Payment application selected.", null, abort);
                    await Task.Delay(1000, clcToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Shopper signature requested.", null, abort);
                    await Task.Delay(1000, clcToken).ConfigureAwait(false);
                    OnDisplayMessage?.Invoke(this, "Please verify the signature.", null, abort);
                    // Left is the abort button's position, so this value stands only if neither
                    // Deny nor Aprove ran. Only Right counts as approval below.
                    EFTButtonPosition result = EFTButtonPosition.Left;
                    AsyncAutoResetEvent waitSignature = new AsyncAutoResetEvent(false);
                    EFTButton deny = new EFTButton(EFTButtonPosition.Middle, "Deny", b => { result = b.Position; waitSignature.Set(false); }, 60, false, true);
                    EFTButton aprove = new EFTButton(EFTButtonPosition.Right, "Aprove", b => { result = b.Position; waitSignature.Set(false); }, 0, true);
                    OnDisplayMessage?.Invoke(this, "Please verify the signature", null, abort, deny, aprove);
                    // Unlike the payment prompts, this wait takes the local token, so Abort or
                    // caller cancellation can end it.
                    await waitSignature.WaitOne(clcToken).ConfigureAwait(false);
                    // Handles the wait ending through cancellation rather than a button press,
                    // returning Aborted without reading result.
                    if (clcToken.IsCancellationRequested)
                    {
                        return DoAbort(bucket.ReceiptNumber, amountInCents);
                    }
                    // Only Aprove (Right) leads to success. Deny, or a result left at Left, falls
                    // through to the Failed result.
                    if (result == EFTButtonPosition.Right)
                    {
                        await Task.Delay(1000, clcToken).ConfigureAwait(false);
                        OnDisplayMessage?.Invoke(this, "Signature confirmed.");
                        await Task.Delay(1000, clcToken).ConfigureAwait(false);

                        var receipt = FakeRefundBon(amountInCents, bucket.ReceiptNumber);
                        OnPrintReceipt?.Invoke(this, receipt);
                        OnDisplayMessage?.Invoke(this, "Receipt printed.");
                        // This delay is still cancellable, so an abort here returns Aborted even
                        // though the refund receipt was already handed to OnPrintReceipt.
                        await Task.Delay(3000, clcToken).ConfigureAwait(false);

                        return new TransactionResult(TransactionResultEnum.Success, "Transaction approved.", bucket.ReceiptNumber, amountInCents, receipt, CardType.CreditMASTER);
                    }
                    return new TransactionResult(TransactionResultEnum.Failed, "Signature denied.", bucket.ReceiptNumber, amountInCents, CardType.CreditMASTER);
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
        /// Stores only the id and always reports success. The socket creator, configuration,
        /// environment flag and host are not used.
        /// </summary>
        public Task<bool> Init(string id, ISocketCreator socketCreator, IConfiguration configuration, bool testEnvironment, ITerminalHost host)
        {
            Id = id;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Completes synchronously after clearing Connected and raising OnStateChanged.
        /// </summary>
        public Task<bool> Disconnect()
        {
            Connected = false;
            OnStateChanged?.Invoke();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Completes synchronously after setting Connected and raising OnStateChanged. The token is
        /// not checked.
        /// </summary>
        public Task<bool> Connect(CancellationToken token)
        {
            Connected = true;
            OnStateChanged?.Invoke();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Disconnect returns an already completed task, so Wait returns at once. Disposing also
        /// raises OnStateChanged.
        /// </summary>
        public void Dispose()
        {
            Disconnect().Wait();
        }
    }
}
