/*
 * Drives a linked payment terminal through an EasyBPILib object on behalf of the host's ITerminal
 * interface. Init builds the library from the plug-in's settings file and the given Configuration,
 * and wires up its display and receipt events. Connect starts the third-party interface if it is
 * not running and then logs in. SendPayment, SendReprint and SendReconciliation each reset a
 * shared receipt list and set _receiptNumber before calling the library; the library's print
 * events read that number to label and type receipts, and append them to the list that the
 * operation returns. Init must run first, because every other call uses the library it creates.
 */
namespace EFTServer.Terminal.EasyBPI
{
    using Comm.EasyBPI;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    [EFTTerminalAttribute("EasyBPI", TerminalType.Gekoppeld, TerminalSupport.Payment | TerminalSupport.Reconciliation | TerminalSupport.Reprint)]
    public class EasyBPITerminal : ITerminal, IDisposable
    {
        #region Private fields
        /// <summary>
        /// Set by Init from the host's IConfiguration; any other configuration type makes the cast
        /// throw, which Init catches and reports as false.
        /// </summary>
        private Configuration _configuration;
        private EasyBPILib _easyBPILib;
        /// <summary>
        /// Label stamped on every receipt printed during the current operation: the bucket's
        /// receipt number for a payment, or the marker REPRINT or RECON. OnPrintCustomerReceipt
        /// checks this marker to choose the receipt type.
        /// </summary>
        private string _receiptNumber;
        /// <summary>
        /// The last text the terminal sent for display. A failed payment reports it as its message,
        /// and it is never reset, so it holds whatever the terminal showed most recently.
        /// </summary>
        private string _lastMessage;
        /// <summary>
        /// Receipts gathered for the operation in progress. Each operation replaces the list, so an
        /// earlier TransactionResult keeps its own list.
        /// </summary>
        private List<EFTReceipt> _receipts;
        #endregion

        #region Private methods

        /// <summary>
        /// Merchant receipts keep the merchant type whatever operation is running; the host is
        /// notified before the receipt is stored.
        /// </summary>
        private void OnPrintMerchantReceipt(IEnumerable<string> lines)
        {
            var receipt = new EFTReceipt(_receiptNumber, ReceiptType.MerchantReceipt, lines.Select(l => new PrintLine(l)), true);

            OnPrintReceipt?.Invoke(this, receipt);

            _receipts.Add(receipt);
        }
    

        /// <summary>
        /// The customer-receipt event also carries reconciliation output. Under the RECON marker
        /// such receipts are typed as merchant receipts; in every other case, reprints included,
        /// they stay customer receipts.
        /// </summary>
        private void OnPrintCustomerReceipt(IEnumerable<string> lines)
        {
            var receiptType = ReceiptType.CustomerReceipt;

            if (_receiptNumber == "REPRINT")
                receiptType = ReceiptType.CustomerReceipt;

            if (_receiptNumber == "RECON")
                receiptType = ReceiptType.MerchantReceipt;

            var receipt = new EFTReceipt(_receiptNumber, receiptType, lines.Select(l => new PrintLine(l)), true);

            OnPrintReceipt?.Invoke(this, receipt);

            _receipts.Add(receipt);
        }



        /// <summary>
        /// Asks the library to stop the running request; both the Cancel buttons and the
        /// cancellation-token registrations call this.
        /// </summary>
        private void Abort()
        {
            _easyBPILib.Abort();
        }


        private void WriteToLog(string message, Exception ex = null)
        {
            OnLogLine?.Invoke(message, ex);
        }
        #endregion

        #region ITerminal members

        #region Properties
        public string Id { get; set; }
        public bool IsBusy { get; private set; }
        /// <summary>
        /// The delegate is handed to EasyBPILib during Init, so a log handler assigned after Init
        /// never reaches the library. Callbacks are invoked with ?., so any of them may be left
        /// unset.
        /// </summary>
        public LogLineDelegate OnLogLine { private get; set; }
        public bool Connected { get; private set; }
        public Action OnStateChanged { get; set; }
        public RecoveryDelegate OnRecovery { private get; set; }
        public DisplayMessageDelegate OnDisplayMessage { private get; set; }
        public PrintReceiptDelegate OnPrintReceipt { private get; set; }
        public JournalPrinterDelegate OnJournalPrinter { get; set; }
        public EJournalDelegate OnEJournal { get; set; }
        #endregion

        #region Methods


        /// <summary>
        /// Returns an empty list without contacting the terminal.
        /// </summary>
        public Task<List<string>> TerminalInfo(CancellationToken abortToken)
        {
            return Task.FromResult(new List<string>());
        }


        public Task<bool> Init(string id, ZenroNo.ISocketCreator socketCreator, IConfiguration configuration, bool testEnvironment, ITerminalHost host)
        {
            try
            {
                WriteToLog($"Init {id}");
                IsBusy = true;
                Id = id;

                _receipts = new List<EFTReceipt>();

                _configuration = (Configuration)configuration;

                // The settings file lies in Settings\ beside this plug-in, in the program's folder.
                var settings = EasyBPIConfiguration.LoadSettings(Path.GetDirectoryName(GetType().Assembly.Location) + Path.DirectorySeparatorChar);

                // The port enum's number is passed as the serial port, for example 3 for COM3. The
                // host program, folder, address and TCP port come from the settings file, or from
                // EasyBPIConfiguration's defaults when that file is missing.
                _easyBPILib = new EasyBPILib(OnLogLine, settings.EasyBPIHost, settings.Directory, settings.IP,settings.Port, (int) _configuration.SerialPort, _configuration.Logging, socketCreator);
                // Each display text is remembered for failure messages, then shown with a Cancel
                // button that calls Abort.
                _easyBPILib.OnDisplayText += text => { _lastMessage = text; OnDisplayMessage?.Invoke(this, text, null, new [] { new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgCancel, _ => Abort(), 180) }); };
                // Every Init creates a new library object, so a repeated Init attaches these
                // handlers to the new object rather than doubling them on one.
                _easyBPILib.OnPrintCustomerReceipt += OnPrintCustomerReceipt;
                _easyBPILib.OnPrintMerchantReceipt += OnPrintMerchantReceipt;

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                WriteToLog($@"Init Exception: {ex.Message}", ex);
                return Task.FromResult(false);
            }
            finally
            {
                IsBusy = false;
            }
        }


        public void WebCallback(string json)
        {
            throw new NotImplementedException();
        }


        public async Task<bool> Connect(CancellationToken token)
        {
            try
            {
                WriteToLog("Connect");
                IsBusy = true;

                // The interface is started only when it is not already running, and the library's
                // CleanUpBpiLog runs just before each start.
                if (!_easyBPILib.ThirdPartyInterfaceRunning)
                {
                    _easyBPILib.CleanUpBpiLog();
                    _easyBPILib.StartThirdPartyInterface();
                }

                // Connected is set and OnStateChanged fires before the init message is sent. If
                // SendInit then throws, the method returns false while Connected stays true.
                Connected = _easyBPILib.Connect(token);
                OnStateChanged?.Invoke();

                // SendInit runs only after a successful connect, and its result is not checked.
                if (Connected)
                    await _easyBPILib.SendInit().ConfigureAwait(false);

                return Connected;
            }
            catch (Exception ex)
            {
                WriteToLog($@"Connect Exception: {ex.Message}", ex);
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }


        public Task<bool> Disconnect()
        {
            // Runs on a thread-pool thread. It logs out first, then reports the disconnected
            // state, then stops the interface. If Logout throws, Connected keeps its old value,
            // the interface is left running and the result is false.
            return Task.Run(() =>
             {
                 try
                 {
                     WriteToLog("Disconnect");
                     IsBusy = true;
                    
                     _easyBPILib.Logout();
                     Connected = false;
                     OnStateChanged?.Invoke();

                     _easyBPILib.StopThirdPartyInterface();
                     return true;
                 }
                 catch (Exception ex)
                 {
                     WriteToLog($@"Disconnect Exception: {ex.Message}", ex);
                     return false;
                 }
                 finally
                 {
                     IsBusy = false;
                 }
             });
        }


        public async Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken token)
        {
            try
            {
                WriteToLog("Reprint started");
                IsBusy = true;
                _receipts = new List<EFTReceipt>();

                // Cancelling the token calls Abort while the request runs. Disposing the
                // registration at the end of the using block stops later cancellations from
                // reaching the library.
                using (token.Register(Abort))
                {
                    // The REPRINT marker labels the receipts that the print events deliver while
                    // the await is pending. Success follows the library's result, and the amount
                    // is reported as 0.
                    _receiptNumber = "REPRINT";
                    OnDisplayMessage?.Invoke(this, ConfigRes.MSG_START_REPRINTING, null);

                    var merchPrinting = await _easyBPILib.SendReprint().ConfigureAwait(false);

                    return new TransactionResult(
                     merchPrinting.Result ? TransactionResultEnum.Success : TransactionResultEnum.Failed, "",
                         bucket.ReceiptNumber, 0, _receipts);
                }
            }
            catch (Exception ex)
            {
                // Receipts printed before the failure are still returned.
                WriteToLog($@"SendReprint Exception: {ex.Message}", ex);
                return new TransactionResult(TransactionResultEnum.Failed, "",
                   bucket.ReceiptNumber, 0, _receipts);
            }
            finally
            {
                IsBusy = false;
            }
        }


        public Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken)
        {
            // Always throws: this terminal produces no reconciliation report.
            throw new NotSupportedException();
        }


        public async Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken token)
        {
            try
            {
                WriteToLog("Reconciliation started");
                IsBusy = true;
                _receipts = new List<EFTReceipt>();

                using (token.Register(Abort))
                {
                    // RECON makes OnPrintCustomerReceipt type the printed summary as a merchant
                    // receipt.
                    _receiptNumber = "RECON";

                    OnDisplayMessage?.Invoke(this, ConfigRes.MSG_PRINTING_SUMMARY_REPORT, null);

                    var merchPrinting = await _easyBPILib.SendReconciliation().ConfigureAwait(false);

                    return new TransactionResult(
                         merchPrinting.Result ? TransactionResultEnum.Success : TransactionResultEnum.Failed, "",
                         bucket.ReceiptNumber, 0, _receipts);
                }
            }
            catch (Exception ex)
            {
                WriteToLog($@"SendReconciliation Exception: {ex.Message}", ex);
                return new TransactionResult(TransactionResultEnum.Failed, "",
                    bucket.ReceiptNumber, 0, _receipts);
            }
            finally
            {
                IsBusy = false;
            }
        }


        public async Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken token)
        {
            try
            {
                WriteToLog($"Payment started: {amountInCents}");
                IsBusy = true;
                _receipts = new List<EFTReceipt>();

                using (token.Register(Abort))
                {
                    OnDisplayMessage?.Invoke(this, ConfigRes.MSG_BUSY_WITH_PAYMENT, null, new [] { new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgCancel, _ => Abort(), 180) });

                    // Set before the request, so every receipt printed during it carries the
                    // bucket's receipt number.
                    _receiptNumber = bucket.ReceiptNumber;
                    var paymentResult = await _easyBPILib.SendPayment(amountInCents).ConfigureAwait(false);

                    // A failed result uses the last display text as its message; a successful one
                    // also carries the card that the library reports as last used.
                    if (!paymentResult.Result)
                    {
                        return new TransactionResult(TransactionResultEnum.Failed, _lastMessage,
                            bucket.ReceiptNumber, amountInCents, _receipts);
                    }

                    return new TransactionResult(TransactionResultEnum.Success, "",
                        bucket.ReceiptNumber, amountInCents, _receipts, _easyBPILib.LastUsedCard);
                }
            }
            catch (Exception ex)
            {
                WriteToLog($@"SendPayment Exception: {ex.Message}", ex);
                return new TransactionResult(TransactionResultEnum.Failed, _lastMessage,
                    bucket.ReceiptNumber, amountInCents, _receipts);
            }
            finally
            {
                // Only a payment clears the marker. Reprint and reconciliation leave theirs in
                // place until the next operation sets a new one.
                _receiptNumber = null;
                IsBusy = false;
            }
        }


        public Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken token)
        {
            // The attribute lists only payment, reconciliation and reprint support; refunds always
            // throw.
            throw new NotImplementedException();
        }


        public void Dispose()
        {
            // Blocks until Disconnect finishes. Disconnect catches its own exceptions and returns
            // false, even before Init, so Wait does not rethrow them.
            Disconnect().Wait();
        }
        #endregion
        #endregion
    }
}
