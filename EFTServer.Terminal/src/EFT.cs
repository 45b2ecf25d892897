/*
 * Wraps one payment terminal and runs each of its operations (init, payment, refund, reprint,
 * summary report, info, disconnect) one at a time behind a shared busy flag. Init wires the
 * terminal's display, receipt, recovery and journal callbacks to the given display, printer,
 * journal and electronic journal, then initializes the device and can start a loop that reconnects
 * it. Payments, refunds, reprints and reports all pass through StartTransaction, which connects on
 * demand, brackets the device action with journal open and close calls, can ask the operator for a
 * manual result, and disconnects afterwards unless keep-alive is on. A semaphore stores the
 * receipt number of a payment or refund in progress. When it is still set at the next first
 * connection or recovery-enabled transaction, a reprint of that receipt is issued. Dispose
 * releases the journals, disconnects and disposes the terminal on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenroNo;
using JetBrains.Annotations;

namespace EFTServer.Terminal
{
    /// <summary>
    /// Every public operation except WebCallback and the constructor takes the busy flag first and
    /// clears it in a finally block, so a second call made meanwhile is refused rather than queued.
    /// </summary>
    [PublicAPI]
    public class EFT : IDisposable
    {
        /// <summary>
        /// Guards _bBusy; TrySetBusy and the IsBusy accessors take this same lock, so checking and
        /// setting the flag cannot interleave.
        /// </summary>
        private readonly object _busyLock = new object();
        /// <summary>
        /// True only while StartTransaction runs, between its journal setup and its finally block;
        /// while set, DisplayMessage and the error paths also copy the shown text into the journal.
        /// </summary>
        private bool _displayLogInJournal;
        /// <summary>
        /// True for the same span as _displayLogInJournal; while set, PrintReceipt also writes each
        /// receipt to the journal besides printing it.
        /// </summary>
        private bool _printerLogInJournal;
        private readonly IJournal _journal;
        /// <summary>
        /// Left null unless the terminal attribute read in the constructor reports
        /// electronic-journal or journal-printer support, so every later use is guarded by a null
        /// check.
        /// </summary>
        private readonly IEJournal _eJournal;
        /// <summary>
        /// Holds the receipt number of a payment or refund from just after its recovery check until
        /// its finally block, so finding it set means that transaction never reached its cleanup.
        /// </summary>
        private readonly ISemaphore _semaphore;
        private bool _bBusy;
        /// <summary>
        /// Lets only the first state change after Init trigger recovery.
        /// </summary>
        private bool _firstConnection;
        /// <summary>
        /// When true, the connection stays open after each operation and the keep-alive loop
        /// reconnects a dropped terminal; when false, each operation disconnects in its finally
        /// block.
        /// </summary>
        private bool _keepAlive;
        private Task<bool> _keepAliveTask;
        private CancellationTokenSource _keepAliveTaskToken;
        /// <summary>
        /// Set by each StartTransaction and read by PrintReceipt, so a receipt the terminal sends
        /// later still uses the value of the most recent transaction.
        /// </summary>
        private bool _useIntegratedReceipt;

        private bool IsBusy
        {
            get
            {
                lock (_busyLock){
                    return _bBusy;
                }
            }

            set
            {
                lock (_busyLock)
                {
                    _bBusy = value;
                    // Terminal is null-conditional here, so the log line is still written with an
                    // empty id when there is no terminal.
                    Logging.WriteToLog("Device " + Terminal?.Id + " Busy: "+ _bBusy);
                    // Every busy change is mirrored into the shared terminal state: setting busy
                    // reports TS_BUSY, and clearing it reports TS_OPEN whatever the connection
                    // state is.
                    TerminalState.Status = _bBusy ? TerminalStatus.TS_BUSY : TerminalStatus.TS_OPEN;
                }
            }
        }

        /// <summary>
        /// Sets busy and returns true, or returns false when already busy; the check and the set
        /// share one lock.
        /// </summary>
        private bool TrySetBusy()
        {
            lock (_busyLock)
            {
                if (_bBusy)
                    return false;

                // The setter locks _busyLock again on the same thread; C# lock is re-entrant, so
                // this does not deadlock and the log and status update happen inside the same
                // critical section.
                IsBusy = true;
                return true;
            }
        }

        /// <summary>
        /// Invoked from TerminalRecovery with the printer captured when the terminal callbacks were
        /// last wired, either by Init or by the latest StartTransaction.
        /// </summary>
        public Action<ITerminal, TransactionResult, IPrinter> OnRecovery { get; set; }
        public Action<ITerminal> OnStateChanged { get; set; }

        public ITerminalState TerminalState { get; }
        public ITerminal Terminal { get; }
        public IConfiguration Config { get; }
        public ILogging Logging { get; }
        public EFTTerminalAttribute Info { get; private set; }

        public void WebCallback(string json)
        {
            Terminal?.WebCallback(json);
        }

        public EFT(ITerminal terminal, IConfiguration config, IJournal journal, IEJournal eJournal,
            ITerminalState terminalState, ILogging logging, ISemaphore semaphore)
        {
            _journal = journal;
            _semaphore = semaphore;
            Config = config;
            Logging = logging;
            Terminal = terminal;
            // This first read decides only whether the electronic journal is kept; Init reads the
            // attribute again once the terminal has initialized.
            Info = Helper.GetTerminalAttribute(terminal);
            TerminalState = terminalState;

            if (Info.TerminalSupport.HasFlag(TerminalSupport.EJournal)
                || Info.TerminalSupport.HasFlag(TerminalSupport.JournalPrinter))
            {
                _eJournal = eJournal;
            }
        }

        public async Task Init(ITerminalHost host, IDisplay display, IPrinter printer, string id,
            ISocketCreator socketCreator, bool testEnvironment, bool keepAlive, CancellationToken abortToken)
        {
            Logging.WriteToLog("EFT Init");

            // Unlike the transaction methods, which return a Busy result, Init throws when another
            // operation holds the busy flag.
            if (!TrySetBusy())
            {
                throw new ApplicationException(
                    "OpenDevice called while another terminal function is still busy {87DBFAEA-3686-4e0a-BCC1-296564A6E1C8}");
            }

            try
            {
                _keepAlive = keepAlive;
                Logging.CleanUpLogging();

                // Both journals record an INIT transaction with no amount or receipt number; it is
                // closed with "OK" on success or with the exception message on failure.
                _eJournal?.OpenTransaction(DateTime.Now, DateTime.Now, JRNL_TransactionType.TT_INIT, null, null,
                    Config.LanguageCode);
                _journal.OpenTransaction(DateTime.Now, DateTime.Now, JRNL_TransactionType.TT_INIT, null, null,
                    Config.LanguageCode);

                // These callbacks capture the display and printer passed to Init; StartTransaction
                // replaces the display, receipt and recovery callbacks with its own arguments, so
                // after any transaction those callbacks use that transaction's display and
                // printer.
                Terminal.OnLogLine = Logging.WriteToLog;
                Terminal.OnDisplayMessage = (sender, message, image, buttons) =>
                    DisplayMessage(sender, display, message, image, buttons);
                Terminal.OnPrintReceipt = (sender, eftReceipt) => PrintReceipt(sender, printer, eftReceipt);
                Terminal.OnRecovery = (sender, transaction) => TerminalRecovery(sender, printer, transaction);

                if (_eJournal != null)
                {
                    // Both electronic-journal callbacks always report success to the terminal,
                    // whatever the journal does with the data.
                    Terminal.OnEJournal = (_, d) =>
                    {
                        _eJournal?.AddEJournal(d);
                        return true;
                    };
                    Terminal.OnJournalPrinter = (_, l) =>
                    {
                        _eJournal?.PrintJournal(l);
                        return true;
                    };
                }

                // The flag is cleared after any state change, connected or not. If the first event
                // is a disconnect, a later connection never runs recovery from this handler.
                _firstConnection = true;
                Terminal.OnStateChanged = async () =>
                {
                    Logging.WriteToLog($"StateChanged: {Terminal.Connected}");
                    OnStateChanged?.Invoke(Terminal);
                    
                    if (Terminal.Connected && _firstConnection)
                    {
                        // Recovery runs with no cancellation token, so a recovery reprint started
                        // here cannot be cancelled through this path.
                        await HandleRecovery(display, printer, CancellationToken.None).ConfigureAwait(false);
                    }

                    _firstConnection = false;
                };

                // Initialize terminal
                await Terminal.Init(id, socketCreator, Config, testEnvironment, host).ConfigureAwait(false);

                // Determine terminal info
                var refundtype = RefundType.None;
                // Read again after Terminal.Init, so the capabilities reported by the initialized
                // device drive the refund type here and the support checks in every later
                // operation.
                Info = Helper.GetTerminalAttribute(Terminal);
                // Refund type is None with no refund support, AutoNoConfirm with Refund, and
                // OnDevice when RefundOnDevice is set, which wins over Refund.
                if (Info.TerminalSupport.HasFlag(TerminalSupport.Refund))
                    refundtype = RefundType.AutoNoConfirm;
                if (Info.TerminalSupport.HasFlag(TerminalSupport.RefundOnDevice))
                    refundtype = RefundType.OnDevice;

                // Example: a device reporting both Refund and RefundOnDevice ends as OnDevice,
                // because the second check overwrites the first.
                TerminalState.RefundType = (int)refundtype;
                TerminalState.Status = TerminalStatus.TS_OPEN;
                TerminalState.Type = Info.TerminalType;

                if (_eJournal != null) _eJournal.CloseTransaction(DateTime.Now, "OK");
                _journal.CloseTransaction(DateTime.Now, "OK");

                if (keepAlive)
                {
                    // Not awaited: the loop runs in the background until StopKeepAliveTask cancels
                    // its token, and the stored task lets that method wait for it to finish.
                    _keepAliveTask = StartKeepAliveTask();
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so the caller only sees the failure through the
                // display and the journals.
                Logging.WriteToLog("EFT Init Exception", e);

                display?.ShowWindow();
                // Set by the Close button (or ended by abortToken); Init keeps the error window up
                // until then.
                var completionSource = new AsyncAutoResetEvent(false);

                if (_displayLogInJournal) _journal.DisplayText(DateTime.Now, ConfigRes.MSG_INIT_ERROR);

                display?.Update(ConfigRes.MSG_INIT_ERROR,
                    null, new EFTButton(EFTButtonPosition.Middle, ConfigRes.Close, _ => { display.HideWindow(); completionSource.Set(); }));

                if (_eJournal != null) _eJournal.CloseTransaction(DateTime.Now, $"EXCEPTION: {e.Message}");
                _journal.CloseTransaction(DateTime.Now, $"EXCEPTION: {e.Message}");

                // Without a display there is no Close button to press, so Init goes straight to
                // its cleanup instead of waiting.
                if(display != null)
                    await completionSource.WaitOne(abortToken).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    _displayLogInJournal = false;
                    // Runs whether Init succeeded or failed, so a recovery receipt number left
                    // from before survives only until Init returns; recovery for it has to happen
                    // during Init, through the first-connection handler.
                    _semaphore.Delete();
                    display?.HideWindow();
                }
                catch(Exception)
                {
                    // ignore
                }

                // Kept outside the inner try, so the busy flag is released even when the cleanup
                // calls throw.
                IsBusy = false;
            }
        }

        private void TerminalRecovery(ITerminal terminal, IPrinter printer, TransactionResult transaction)
        {
            Logging.WriteToLog($"OnRecovery: {transaction}");

            OnRecovery?.Invoke(terminal, transaction, printer);
        }

        private bool PrintReceipt(ITerminal terminal, IPrinter printer, EFTReceipt eftReceipt)
        {
            // The lines are materialized once because they are enumerated up to three times: for
            // logging, for the printer and for the journal. A null or empty receipt prints nothing
            // but still returns true.
            var receiptLines = eftReceipt.Lines?.ToList();
            if (receiptLines != null && receiptLines.Any())
            {
                Logging.WriteToLog($"PrintReceipt({eftReceipt.ReceiptType}): {string.Join("\r\n", receiptLines.Select(m => m.Value))}");

                // Without a printer the receipt is only logged, and journaled when
                // _printerLogInJournal is set.
                if (printer != null)
                    printer.PrintReceipt(eftReceipt.ReceiptType, _useIntegratedReceipt, receiptLines, eftReceipt.ReceiptNumber, eftReceipt.Required, false, false, true);

                if (_printerLogInJournal)
                {
                    Logging.WriteToLog("Printer: Adding printjob to journal");
                    _journal.PrintReceipt(DateTime.Now, eftReceipt.ReceiptType, receiptLines);
                }
            }

            return true;
        }

        /// <summary>
        /// Always returns true, so the terminal sees the message as handled even when there is no
        /// display and the text is only logged.
        /// </summary>
        private bool DisplayMessage(ITerminal terminal, IDisplay display, string message, System.Drawing.Image image = null, params IButton[] buttons)
        {
            Logging.WriteToLog($"DisplayMessage: {message}");

            if (_displayLogInJournal) _journal.DisplayText(DateTime.Now, message);

            display?.Update(message, image, buttons);

            return true;
        }

        // connect; based on terminal connected state
        private async Task<bool> Connect(CancellationToken token)
        {
            Logging.WriteToLog("Connecting to device");
            _journal.Preview?.DisplayText(DateTime.Now, ConfigRes.JOURNAL_BEGIN_CONNECT, JournalIcons.Info);

            try
            {
                if (await Terminal.Connect(token).ConfigureAwait(false))
                {
                    Logging.WriteToLog("Connected to device");
                    _journal?.Preview?.DisplayText(DateTime.Now, $"{string.Format(ConfigRes.JOURNAL_RESULT, "OK")}", JournalIcons.OK);
                    return true;
                }

                Logging.WriteToLog("Failed to Connect to device");
                _journal?.Preview?.DisplayText(DateTime.Now, $"{string.Format(ConfigRes.JOURNAL_RESULT, "FAILED")}", JournalIcons.Failed);
                return false;
            }
            catch (Exception e)
            {
                Logging.WriteToLog("Failed to Connect to device: " + e.Message, e);
                _journal?.Preview?.DisplayText(DateTime.Now, $"{string.Format(ConfigRes.JOURNAL_RESULT, "FAILED")}", JournalIcons.Failed);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the loop finished after cancellation. A cancellation exception or any
        /// other error while waiting returns false; other errors are also logged.
        /// </summary>
        private async Task<bool> StopKeepAliveTask()
        {
            try
            {
                _keepAliveTaskToken?.Cancel();
                if (_keepAliveTask != null)
                    await _keepAliveTask.ConfigureAwait(false);

                return true;
            }
            catch (TaskCanceledException)
            {
                // expected
            }
            catch(Exception e)
            {
                Logging.WriteToLog("Unable to stop KeepAlive Task: " + e.Message, e);
            }

            return false;
        }

        private async Task<bool> StartKeepAliveTask()
        {
            Logging.WriteToLog("Keep Alive thread started");
            // A loop left from an earlier Init ends before this one takes its place.
            _keepAliveTaskToken?.Cancel();
            _keepAliveTaskToken = new CancellationTokenSource();
            var token = _keepAliveTaskToken.Token;
            try
            {
                // The first connection check runs at once, then one check runs every 60 seconds
                // until the token is cancelled.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Terminal is null-checked on each pass, so the loop stops by itself when
                        // no terminal is set.
                        if (Terminal == null)
                            break;

                        // Reconnects only when the terminal reports itself disconnected; Terminal
                        // is known non-null here, so the ?? false fallback never applies.
                        if (!Terminal?.Connected ?? false)
                            await Connect(token).ConfigureAwait(false);

                        await Task.Delay(60000, token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        OnStateChanged?.Invoke(Terminal);                        
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ThreadAbortException)
            {
            }

            Logging.WriteToLog("Keep Alive thread stopped");
            return true;
        }

        private async Task HandleRecovery(IDisplay display, IPrinter printer, CancellationToken token)
        {
            // A set semaphore means an earlier payment or refund stopped before its finally block.
            // Its receipt number is reprinted under today's date.
            if (_semaphore.IsSet())
            {
                // Restore busy state
                IsBusy = false;
                await Reprint(display, printer, _semaphore.GetValue(), DateTime.Today, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// recovery turns on the pending-receipt check and the semaphore marking, askUnknown turns
        /// on the manual dialog for an Unknown result, and showError turns on error windows and the
        /// manual dialog after an exception. Payment and refund pass true for all three; reprint
        /// and summary report pass false.
        /// </summary>
        private async Task<TransactionResult> StartTransaction(DateTime businessDate, 
            TransactionResult resultBase, 
            JRNL_TransactionType transactionType,
            IDisplay display, 
            IPrinter printer,
            bool useIntegratedReceipt, 
            bool recovery, 
            bool askUnknown, 
            bool showError,
            Func<CancellationToken, Task<TransactionResult>> action, 
            CancellationToken token)
        {
            // Returns Busy instead of waiting; callers must retry themselves. The check and the
            // set share one lock, so of two callers racing here only one passes.
            if (!TrySetBusy())
                return resultBase.SetResult(TransactionResultEnum.Busy, null, ConfigRes.DeviceBusy);

            // resultBase carries the receipt number, and the amount for payments and refunds, into
            // every early or error return made through SetResult.
            TransactionResult result = null;

            try
            {
                // The display, receipt and recovery callbacks are rewired on every transaction, so
                // device messages during this call go to this call's display and printer.
                Terminal.OnDisplayMessage = (sender, message, image, buttons) =>
                    DisplayMessage(sender, display, message, image, buttons);

                // Use specified printer
                Terminal.OnPrintReceipt = (sender, eftReceipt) => PrintReceipt(sender, printer, eftReceipt);

                // Use specified printer
                Terminal.OnRecovery = (sender, transaction) => TerminalRecovery(sender, printer, transaction);

                // The 30-second limit applies only to the connect attempt; the caller's token is
                // not passed to it, and the device action below uses the caller's token instead.
                var cts = new CancellationTokenSource(30000);
                if (!Terminal.Connected)
                {
                    await Connect(cts.Token).ConfigureAwait(false);
                }

                // check status
                if (!Terminal.Connected)
                {
                    // Returning here still runs the finally block, which clears busy, but no
                    // journal transaction has been opened yet, so nothing is journaled for an
                    // offline attempt.
                    return resultBase.SetResult(TransactionResultEnum.Offline, null, ConfigRes.TerminalOffline);
                }

                if (recovery)
                {
                    await HandleRecovery(display, printer, token).ConfigureAwait(false);
                    // The semaphore is set only after HandleRecovery, so the reprint handles the
                    // older receipt number and this transaction's number is stored for next time.
                    _semaphore.Create(resultBase.ReceiptNumber);
                }

                _useIntegratedReceipt = useIntegratedReceipt;

                // Clear preview lines of displayboard and journal
                _journal.Preview?.ClearLines();
                printer?.Preview?.ClearLines();
                display?.ShowWindow();
                _displayLogInJournal = true;
                _printerLogInJournal = true;

                // Opening Transaction
                _eJournal?.OpenTransaction(businessDate, DateTime.Now, transactionType, resultBase.AmountInCents, resultBase.ReceiptNumber,
                    Config.LanguageCode);
                _journal.OpenTransaction(businessDate, DateTime.Now, transactionType, resultBase.AmountInCents, resultBase.ReceiptNumber,
                    Config.LanguageCode);

                // Start action
                Logging.WriteToLog("Starting Action");
                // The action is the device call chosen by the public method, for example
                // SendPayment with the amount and bucket.
                result = await action(token).ConfigureAwait(false);
                Logging.WriteToLog($"Action completed with result: {result.Result}, {result.CardType}, {result.Message}, {result.ReceiptNumber}, {result.AmountInCents}");

                // ask for status in case of unknown
                if (askUnknown && result.Result == TransactionResultEnum.Unknown)
                {
                    Logging.WriteToLog("Unknown result, asking for manual result");
                    result = await ShowManuallyApproveDialog(display, printer, result.AmountInCents, result.ReceiptNumber)
                        .ConfigureAwait(false);
                    Logging.WriteToLog($"Manual result set to {result.Result}");
                }

                // Close display
                if (result.Result != TransactionResultEnum.Success && showError)
                {
                    if (_displayLogInJournal) _journal.DisplayText(DateTime.Now, result.Message);
                    display?.Update(result.Message, null, new EFTButton(EFTButtonPosition.Right, ConfigRes.Close, _ => display.HideWindow(), 30));
                }
                else
                {
                    display?.HideWindow();
                }

                // Journals are closed with the translated result and the final amount and receipt
                // number, which after a manual decision come from the dialog's result.
                _eJournal?.CloseTransaction(DateTime.Now, Helper.Translate(result), result.AmountInCents, result.ReceiptNumber);
                _journal.CloseTransaction(DateTime.Now, Helper.Translate(result), result.AmountInCents, result.ReceiptNumber);

                return result;
            }
            catch (Exception e)
            {
                Logging.WriteToLog("StartTransaction exception", e);

                // Abort is decided by the caller's token state rather than the exception type, so
                // any exception thrown after the caller cancelled becomes an Aborted result.
                if (token.IsCancellationRequested)
                {
                    // display message
                    if (_displayLogInJournal) _journal.DisplayText(DateTime.Now, ConfigRes.MSG_ABORTED);
                    display?.Update(ConfigRes.MSG_ABORTED, null, new EFTButton(EFTButtonPosition.Right, ConfigRes.Close, _ => display?.HideWindow(), 30));

                    _eJournal?.CloseTransaction(DateTime.Now, ConfigRes.MSG_ABORTED, resultBase.AmountInCents, resultBase.ReceiptNumber);
                    _journal.CloseTransaction(DateTime.Now, ConfigRes.MSG_ABORTED, resultBase.AmountInCents, resultBase.ReceiptNumber);

                    return resultBase.SetResult(TransactionResultEnum.Aborted, null, ConfigRes.TransactionAborted);
                }

                if (_displayLogInJournal) _journal.DisplayText(DateTime.Now, Helper.FormatMessage(e));

                // For payments and refunds an exception during the device call leaves the outcome
                // unknown, so the operator decides it the same way as an Unknown result.
                if (showError)
                {
                    Logging.WriteToLog("Exception during payment, asking for manual result");
                    result = await ShowManuallyApproveDialog(display, printer, resultBase.AmountInCents, resultBase.ReceiptNumber)
                        .ConfigureAwait(false);
                    Logging.WriteToLog($"Manual result set to {result.Result}");

                    // Close display
                    if (result.Result != TransactionResultEnum.Success && showError)
                    {
                        if (_displayLogInJournal) _journal.DisplayText(DateTime.Now, result.Message);
                        display?.Update(result.Message, null, new EFTButton(EFTButtonPosition.Right, ConfigRes.Close, _ => display.HideWindow(), 30));
                    }
                    else
                    {
                        display?.HideWindow();
                    }

                    _eJournal?.CloseTransaction(DateTime.Now, Helper.Translate(result), result.AmountInCents, result.ReceiptNumber);
                    _journal.CloseTransaction(DateTime.Now, Helper.Translate(result), result.AmountInCents, result.ReceiptNumber);

                    return result;
                }

                if (showError)
                    display?.Update(Helper.FormatMessage(e), null, new EFTButton(EFTButtonPosition.Right, ConfigRes.Close, _ => display?.HideWindow(), 30));

                // Reached when the exception is not an abort and showError is off; the journals
                // record the failure text and the caller gets Failed with the formatted message.
                _eJournal?.CloseTransaction(DateTime.Now, $"{ConfigRes.MSG_FAILED}: {Helper.FormatMessage(e)}", resultBase.AmountInCents, resultBase.ReceiptNumber);
                _journal.CloseTransaction(DateTime.Now, $"{ConfigRes.MSG_FAILED}: {Helper.FormatMessage(e)}", resultBase.AmountInCents, resultBase.ReceiptNumber);

                return resultBase.SetResult(TransactionResultEnum.Failed, null, Helper.FormatMessage(e));
            }
            finally
            {
                try
                {
                    _displayLogInJournal = false;
                    _printerLogInJournal = false;
                    // Every normal completion, including failures and exceptions, clears the
                    // pending receipt, so only a process that stops before this point leaves one
                    // for recovery.
                    if (recovery)
                        _semaphore.Delete();

                    // Runs after the Offline early return too, so an unsuccessful connect is also
                    // followed by a disconnect call when keep-alive is off.
                    if (!_keepAlive)
                        await Terminal.Disconnect().ConfigureAwait(false);
                }
                catch
                {
                    // ignore
                }

                // Released last and outside the inner try, so a throwing disconnect cannot leave
                // the terminal marked busy.
                IsBusy = false;
            }
        }

        private async Task<TransactionResult> ShowManuallyApproveDialog(IDisplay display, IPrinter printer, int? amountInCents, string receiptNumber)
        {
            // The wait has no timeout or token, so the transaction stays busy until the operator
            // presses Yes or No; without a display no one can, and the result stays Unknown.
            var buttonPressed = new AsyncAutoResetEvent(false);
            // The button handlers below overwrite this captured variable, so the value returned is
            // the one set by the button pressed before the wait ended.
            TransactionResult transactionResult = new TransactionResult(TransactionResultEnum.Unknown, ConfigRes.TransactionResultUnknown, receiptNumber);
            List<IButton> buttons = new List<IButton>
            {
                new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgYes, _ =>
                {
                    DisplayMessage(Terminal, display, ConfigRes.ManuallyApproved);

                    // Five plain lines each become one PrintLine; selecting a one-element array
                    // per line gives the same list as a plain Select.
                    var lines = new List<string>
                        {
                            "EFT receipt",
                            $"Date: {DateTime.Now}",
                            $"Reference: {receiptNumber}",
                            $"Amount units: {amountInCents}",
                            "Manually approved"
                        }.SelectMany(line => new[] { new PrintLine(line, false, false, false) })
                        .ToList();

                    var eftReceipt = new EFTReceipt(receiptNumber, ReceiptType.CustomerReceipt, lines, true);
                    // When called from StartTransaction, _printerLogInJournal is still set, so
                    // this manual receipt is also written to the journal.
                    PrintReceipt(Terminal, printer, eftReceipt);

                    Logging.WriteToLog("OnTransactionCompleted(true): Manually approved");
                    transactionResult = new TransactionResult(TransactionResultEnum.Success, ConfigRes.ManuallyApproved, receiptNumber, amountInCents, eftReceipt);
                    buttonPressed.Set(false);
                }),
                new EFTButton(EFTButtonPosition.Right, ConfigRes.DlgNo, _ =>
                {
                    DisplayMessage(Terminal, display, ConfigRes.ManuallyDisapproved);

                    var lines = new List<string>
                        {
                            "EFT receipt",
                            $"Date: {DateTime.Now}",
                            $"Reference: {receiptNumber}",
                            $"Amount units: {amountInCents}",
                            "Manually disapproved"
                        }.SelectMany(line => new[] { new PrintLine(line, false, false, false) })
                        .ToList();

                    var eftReceipt = new EFTReceipt(receiptNumber, ReceiptType.CustomerReceipt, lines, true);
                    PrintReceipt(Terminal, printer, eftReceipt);

                    Logging.WriteToLog("OnTransactionCompleted(false): Manually disapproved");
                    transactionResult = new TransactionResult(TransactionResultEnum.Failed, ConfigRes.ManuallyDisapproved, receiptNumber, amountInCents, eftReceipt);
                    buttonPressed.Set(false);
                }, 100, false, true)
            };

            // The Yes and No buttons are handed to the display through the same DisplayMessage
            // path as device messages, so the prompt is logged and journaled like them.
            DisplayMessage(Terminal, display, ConfigRes.ManualApproveTransaction, null, buttons.ToArray());

            if (display != null)
                await buttonPressed.WaitOne().ConfigureAwait(false);

            return transactionResult;
        }

        /// <summary>
        /// Returns lines rather than throwing: an empty list when busy (the same as a device that
        /// reports nothing), or a single error or not-supported line. The connect attempt comes
        /// before the support check, so an unsupported device is still connected and then
        /// disconnected.
        /// </summary>
        public async Task<List<string>> TerminalInfo(CancellationToken token)
        {
            if (!TrySetBusy())
                return new List<string>();

            try
            {
                Logging.WriteToLog("TerminalInfo()");

                // connect
                var cts = new CancellationTokenSource(30000);
                if (!Terminal.Connected)
                {
                    await Connect(cts.Token).ConfigureAwait(false);
                }

                if (!Terminal.Connected)
                    return new List<string> { "Unable to connect to device" };

                if (!Info.TerminalSupport.HasFlag(TerminalSupport.TerminalInfo))
                    return new List<string> { ConfigRes.MethodNotSupported };

                var result = await Terminal.TerminalInfo(token).ConfigureAwait(false);

                return result ?? new List<string>();
            }
            catch (Exception e)
            {
                return new List<string> { "Error: " + e.Message };
            }
            finally
            {
                try
                {
                    if (!_keepAlive)
                        await Terminal.Disconnect().ConfigureAwait(false);
                }
                catch
                {
                    // ignore
                }

                IsBusy = false;
            }
        }

        public Task<TransactionResult> Reprint(IDisplay display, IPrinter printer, string receiptNumber, DateTime businessDate, CancellationToken token)
        {
            // The bucket uses the current shift number without the reset flag that StartPayment
            // and StartRefund pass.
            var bucket = new Bucket(ShiftHelper.GetCurrentShiftNumber(Config, Terminal),
                receiptNumber, businessDate);
            return Reprint(display, printer, bucket, token);
        }

        public async Task<TransactionResult> Reprint(IDisplay display, IPrinter printer, IBucket bucket, CancellationToken token)
        {
            Logging.WriteToLog($"Reprint({bucket})");

            // An unsupported reprint returns Aborted without touching the busy flag, the journals
            // or the semaphore.
            if (!Info.TerminalSupport.HasFlag(TerminalSupport.Reprint))
                return new TransactionResult(TransactionResultEnum.Aborted, ConfigRes.MethodNotSupported, bucket.ReceiptNumber);

            var result = await StartTransaction(bucket.BusinessDate, new TransactionResult(TransactionResultEnum.Unknown, ConfigRes.TransactionResultUnknown, bucket.ReceiptNumber), JRNL_TransactionType.TT_REPRINT, display, printer, false,
                false, false, false, token1 => Terminal.SendReprint(bucket, token1), token).ConfigureAwait(false);

            // Every result except Aborted clears the pending recovery receipt, including Busy,
            // Offline and Failed; an abort, whether by cancellation or missing support, leaves it
            // for a later recovery attempt.
            if (result.Result != TransactionResultEnum.Aborted)
                _semaphore.Delete();
            Logging.WriteToLog($"Reprint(result: {result})");

            return result;
        }
        
        public Task<TransactionResult> PrintSummaryReport(IDisplay display, IPrinter printer, string receiptNumber, int? shiftNumber, DateTime businessDate, CancellationToken token)
        {
            var defaultShiftNumber = ShiftHelper.GetCurrentShiftNumber(Config, Terminal);
            var bucket = new Bucket(shiftNumber ?? defaultShiftNumber,
                receiptNumber, businessDate);

            // Reconciliation is marked only for the current shift. Example: with current shift 3,
            // passing null or 3 reports shift 3 and marks it on success; passing 2 reports shift 2
            // and marks nothing.
            return PrintSummaryReport(display, printer, bucket, shiftNumber == null || shiftNumber == defaultShiftNumber, token);
        }

        public async Task<TransactionResult> PrintSummaryReport(IDisplay display, IPrinter printer, IBucket bucket, bool reconciliate, CancellationToken token)
        {
            Logging.WriteToLog($"PrintSummaryReport({bucket})");

            if (!Info.TerminalSupport.HasFlag(TerminalSupport.Reconciliation))
                return new TransactionResult(TransactionResultEnum.Aborted, ConfigRes.MethodNotSupported, bucket.ReceiptNumber);

            var result = await StartTransaction(bucket.BusinessDate, new TransactionResult(TransactionResultEnum.Unknown, ConfigRes.TransactionResultUnknown, bucket.ReceiptNumber), JRNL_TransactionType.TT_SUMMARY_REPORT, display, printer, false,
                false, false, false, token1 => Terminal.SendReconciliation(bucket, token1), token).ConfigureAwait(false);

            // The shift is marked reconciled only on Success; any other result leaves the shift
            // state unchanged.
            if (result.Result == TransactionResultEnum.Success)
            {
                if (reconciliate)
                    ShiftHelper.SetShiftReconciliated(Config, Terminal);
            }

            Logging.WriteToLog($"PrintSummaryReport(result: {result})");

            return result;
        }

        public Task<TransactionResult> StartPayment(IDisplay display, IPrinter printer, bool integratedReceipt, int amountInCents, string receiptNumber, DateTime businessDate, CancellationToken token)
        {
            var bucket = new Bucket(ShiftHelper.GetCurrentShiftNumber(Config, Terminal, reset:true), receiptNumber, businessDate);
            return StartPayment(display, printer, bucket, integratedReceipt, amountInCents, token);          
        }

        public async Task<TransactionResult> StartPayment(IDisplay display, IPrinter printer, IBucket bucket, bool integratedReceipt, int amountInCents, CancellationToken token)
        {
            Logging.WriteToLog($"StartPayment(integratedReceipt:{integratedReceipt}, amountInCents: {amountInCents}, {bucket})");

            if (!Info.TerminalSupport.HasFlag(TerminalSupport.Payment))
                return new TransactionResult(TransactionResultEnum.Aborted, ConfigRes.MethodNotSupported, bucket.ReceiptNumber);

            // The base result carries the amount, so Busy, Offline, Aborted and Failed results
            // still report it. Recovery, the manual result for Unknown, and error handling are all
            // enabled.
            var result = await StartTransaction(bucket.BusinessDate, new TransactionResult(TransactionResultEnum.Unknown, ConfigRes.TransactionResultUnknown, bucket.ReceiptNumber, amountInCents), JRNL_TransactionType.TT_PAYMENT, display, printer, integratedReceipt, true, true, true,
                token1 => Terminal.SendPayment(amountInCents, bucket, token1), token).ConfigureAwait(false);
            Logging.WriteToLog($"StartPayment(result: {result})");

            return result;
        }

        public Task<TransactionResult> StartRefund(IDisplay display, IPrinter printer, bool integratedReceipt, int amountInCents, string receiptNumber, DateTime businessDate, CancellationToken token)
        {
            var bucket = new Bucket(ShiftHelper.GetCurrentShiftNumber(Config, Terminal, reset: true), receiptNumber, businessDate);
            return StartRefund(display, printer, bucket, integratedReceipt, amountInCents, token);
        }

        public async Task<TransactionResult> StartRefund(IDisplay display, IPrinter printer, IBucket bucket, bool integratedReceipt, int amountInCents, CancellationToken token)
        {
            Logging.WriteToLog($"StartRefund(integratedReceipt: {integratedReceipt}, amountInCents: {amountInCents}, {bucket})");

            // Only the Refund flag is checked, so a terminal that reports RefundOnDevice alone
            // gets a not-supported Aborted result here.
            if (!Info.TerminalSupport.HasFlag(TerminalSupport.Refund))
                return new TransactionResult(TransactionResultEnum.Aborted, ConfigRes.MethodNotSupported, bucket.ReceiptNumber);

            var result = await StartTransaction(bucket.BusinessDate, new TransactionResult(TransactionResultEnum.Unknown, ConfigRes.TransactionResultUnknown, bucket.ReceiptNumber, amountInCents), JRNL_TransactionType.TT_REFUND, display,
                printer, integratedReceipt, true, true, true, token1 => Terminal.SendRefund(amountInCents, bucket, token1), token).ConfigureAwait(false);
            Logging.WriteToLog($"StartRefund(result: {result})");

            return result;
        }

        public async Task Disconnect()
        {
            Logging?.WriteToLog("Disconnect");

            // While another operation holds the busy flag this returns without stopping the
            // keep-alive loop or disconnecting.
            if (!TrySetBusy())
                return;

            try
            {
                if (Terminal != null)
                {
                    // The loop is stopped before disconnecting so it cannot reconnect the terminal
                    // straight afterwards.
                    await StopKeepAliveTask().ConfigureAwait(false);

                    if (Terminal.Connected)
                    {
                        try
                        {
                            await Terminal.Disconnect().ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            Logging.WriteToLog("Error disconnecting: " + e.Message, e);
                        }
                    }
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        ~EFT()
        {
            // With disposing false the scheduled task does nothing, so the finalizer releases no
            // resources.
            Dispose(false);
        }

        public void Dispose()
        {
            // Cleanup runs on a thread-pool task that is not awaited, so Dispose returns before it
            // finishes; the OnlyOnFaulted continuation observes a faulted cleanup so its exception
            // is not left unobserved.
            Dispose(true).ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);

            GC.SuppressFinalize(this);
        }

        public Task Dispose(bool disposing)
        {
            return Task.Run(() =>
                {
                    if (disposing)
                    {
                        // The journals are disposed before Disconnect runs, so journal writes
                        // during the disconnect go to disposed journals.
                        _eJournal?.Dispose();
                        _journal?.Dispose();

                        try
                        {
                            // Blocking is done inside Task.Run rather than on the caller's thread.
                            // Because Disconnect returns when busy, disposing during a transaction
                            // leaves the terminal connected before it is disposed.
                            Disconnect().Wait();
                        }
                        catch (OperationCanceledException)
                        {
                            //expected
                        }
                        catch (Exception e)
                        {
                            Logging.WriteToLog("Unable to Disconnect terminal: " + Helper.FormatMessage(e), e);
                        }

                        try
                        {
                            // Errors from disposing the terminal, the keep-alive task or its token
                            // source are ignored, so Dispose itself never reports a failure.
                            Terminal?.Dispose();
                            _keepAliveTask?.Dispose();
                            _keepAliveTaskToken?.Dispose();
                        }
                        catch(Exception)
                        {
                            // Ignore
                        }
                    }
                }
            );
        }
    }
}
