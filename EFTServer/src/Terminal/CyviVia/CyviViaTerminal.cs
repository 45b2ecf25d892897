/*
 * Adapts the ITerminal interface to a _brivaLor instance. Init checks and repairs the
 * configuration, loads a client certificate from disk and hooks up the status and print callbacks.
 * Connect and Disconnect only set the Connected flag and raise OnStateChanged. Payment, refund,
 * reprint and reconciliation each run on a worker thread with IsBusy set, route cancellation of
 * their token to Abort, and turn the CyviViaTransactionResult into a TransactionResult through
 * ToTransactionResult. When the transaction call itself fails, StartTransaction waits for the link
 * and then queries recovery; the recovered result is used only if its order reference and amount
 * match the bucket. _receiptType and _activeReceiptNumber are set before each operation and read
 * by OnPrint, so Init must succeed before any operation that uses _brivaLor.
 */
using EFTServer.Comm.CyviVia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace EFTServer.Terminal.CyviVia
{
    /// <summary>
    /// Advertises payment, refund, reprint and reconciliation; reconciliation is served by
    /// SendReconciliation, while ReconciliationReport throws NotSupportedException.
    /// </summary>
    [EFTTerminal("CyviVia", TerminalType.Geintegreerd, TerminalSupport.Payment | TerminalSupport.Refund | TerminalSupport.Reprint | TerminalSupport.Reconciliation)]
    public class CyviViaTerminal : ITerminal
    {
        /// <summary>
        /// GetX509Certificate turns this into a SecureString with Tools.ConvertToSecureString
        /// before it opens the .p12 file.
        /// </summary>
        public const string CertPassword = "<certificate-password>";
        public const string TestCertPassword = "<test-certificate-password>";
        private X509Certificate2 _cert;
        private Configuration _configuration;
        private BrivaLor _brivaLor;
        /// <summary>
        /// Set to CustomerReceipt before payment, refund and reprint, and to MerchantReceipt before
        /// reconciliation. OnPrint changes it from customer to merchant once a merchant receipt
        /// arrives, and it stays merchant until the next operation resets it.
        /// </summary>
        private ReceiptType _receiptType;
        /// <summary>
        /// Order reference of the running payment or refund; reprint and reconciliation set it to
        /// null, which turns off OnPrint's order filter.
        /// </summary>
        private string _activeReceiptNumber = null;
        private ZenroNo.ISocketCreator _socketCreator;
        public string Id { get; set; }
        public bool IsBusy { get; private set; }
        /// <summary>
        /// These three handlers are write-only for callers and are invoked with null-conditional
        /// calls, so an unset handler just skips the recovery notice, the display or the print.
        /// </summary>
        public RecoveryDelegate OnRecovery { private get; set; }
        public DisplayMessageDelegate OnDisplayMessage { private get; set; }
        public PrintReceiptDelegate OnPrintReceipt { private get; set; }

        public JournalPrinterDelegate OnJournalPrinter { get; set; }
        public EJournalDelegate OnEJournal { get; set; }
        public LogLineDelegate OnLogLine { get; set; }
        /// <summary>
        /// Changed only by Connect and Disconnect; StartTransaction checks _brivaLor.Connected
        /// instead.
        /// </summary>
        public bool Connected { get; set; }

        public Action OnStateChanged { get; set; }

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

                _socketCreator = socketCreator;
                IsBusy = true;
                Id = id;

                // The cast throws InvalidCastException for any other IConfiguration
                // implementation, and Init has no catch, so the exception reaches the caller.
                _configuration = (Configuration)configuration;

                // Init is not async, so this exception is thrown directly from the call instead of
                // through a faulted task; the finally block still clears IsBusy.
                if (string.IsNullOrWhiteSpace(_configuration.ECRId)
                    || string.IsNullOrWhiteSpace(_configuration.Address))
                {
                    throw new Exception(ConfigRes.MSG_NO_SETTINGS);
                }

                // An address without the "https:" prefix is replaced by the default
                // Configuration's address, and the change is saved so the next start reads the
                // corrected value.
                if (!_configuration.Address.StartsWith("https:"))
                {
                    _configuration.Address = new Configuration().Address;
                    _configuration.Save(this);
                }

                // An address containing ".X.X" is reset to the default and saved in the same way.
                if (_configuration.Address.Contains(".X.X"))
                {
                    _configuration.Address = new Configuration().Address;
                    _configuration.Save(this);
                }

                // Certificate errors, including an expired certificate, are rethrown by
                // GetX509Certificate and abort Init.
                _cert = GetX509Certificate(AssemblyDirectory(), testEnvironment);

                // OnLogLine is passed by value here, so a handler assigned after Init does not
                // reach _brivaLor.
                _brivaLor = new BrivaLor(socketCreator, _configuration.Address, _configuration.ECRId, _configuration.Currency.ToString(), _cert, OnLogLine);
                // Each status update replaces the operator display with the status description and
                // a Cancel button that calls Abort.
                _brivaLor.OnStatusUpdate += (status) =>
                 {
                     var msg = Tools.GetTransactionStatusDescription(status);
                     OnDisplayMessage?.Invoke(this, msg, null, new IButton[]
                                {
                                            new EFTButton(EFTButtonPosition.Left, ConfigRes.DlgCancel, _ => Abort(), 180, false)
                                });
                 };
                _brivaLor.OnPrint += OnPrint;
            }
#pragma warning disable CA1031 // Do not catch general exception types
            finally
            {
                IsBusy = false;
            }
#pragma warning restore CA1031 // Do not catch general exception types

            // Always returns true; failures arrive as exceptions instead.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does not contact the terminal. The token only stops the task from starting, in which
        /// case the returned task is cancelled.
        /// </summary>
        public Task<bool> Connect(CancellationToken token)
        {
            return Task.Run(() =>
            {
                try
                {
                    WriteToLog("Connect");
                    IsBusy = true;

                    Connected = true;
                    OnStateChanged?.Invoke();

                    return Connected;
                }
#pragma warning disable CA1031 // Do not catch general exception types
                finally
                {
                    IsBusy = false;
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }, token);
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task.
        /// </summary>
        public Task<bool> Disconnect()
        {
            try
            {
                WriteToLog("Disconnect");
                IsBusy = true;

                Connected = false;
                OnStateChanged?.Invoke();

                return Task.FromResult(true);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            finally
            {
                IsBusy = false;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Ignores the callback payload.
        /// </summary>
        public void WebCallback(string json)
        {
        }

        public async Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken token)
        {
            
            try
            {
                WriteToLog("Reprint started");

                IsBusy = true;

                // If the token is already cancelled, Task.Run yields a TaskCanceledException; the
                // catch below handles only CyviViaException, so that exception reaches the caller.
                return await Task.Run(() =>
                {
                    // Cancelling the token during the blocking _brivaLor call runs Abort;
                    // disposing the registration detaches that callback once the call returns.
                    using(var registration = token.Register(Abort))
                    {
                        // With no active receipt number, OnPrint passes on every receipt produced
                        // by the reprint.
                        _activeReceiptNumber = null;
                        _receiptType = ReceiptType.CustomerReceipt;
                        OnDisplayMessage?.Invoke(this, ConfigRes.MSG_START_REPRINTING, null);
                        var result = _brivaLor.Reprint();
                        return ToTransactionResult(result);
                    }
                }, token).ConfigureAwait(false);
            }
            catch (CyviViaException ex)
            {
                var result = ToTransactionResult(ex.TransactionResult);
                result.Result = TransactionResultEnum.Failed;
                result.Message = ex.Message;
                return result;
            }
#pragma warning disable CA1031 // Do not catch general exception types
            finally
            {
                IsBusy = false;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        public Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken)
        {
            // Throws synchronously instead of returning a faulted task.
            throw new NotSupportedException();
        }
        public async Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken token)
        {
            try
            {
                WriteToLog("Reconciliation started");

                IsBusy = true;

                return await Task.Run(() =>
                {
                    using (var registration = token.Register(Abort))
                    {
                        _activeReceiptNumber = null;
                        // The report is printed as a merchant receipt, and OnPrint cannot change
                        // this because it only switches from customer to merchant.
                        _receiptType = ReceiptType.MerchantReceipt;
                        OnDisplayMessage?.Invoke(this, ConfigRes.MSG_PRINTING_SUMMARY_REPORT, null);

                        var result = _brivaLor.PrintFinancialStatistics();
                        return ToTransactionResult(result);
                    }
                }, token).ConfigureAwait(false);
            }
            catch (CyviViaException ex)
            {
                var result = ToTransactionResult(ex.TransactionResult);
                result.Result = TransactionResultEnum.Failed;
                result.Message = ex.Message;
                return result;
            }
#pragma warning disable CA1031 // Do not catch general exception types
            finally
            {
                IsBusy = false;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        public async Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken token)
        {
            try
            {
                WriteToLog($"Payment started: {amountInCents}");
                
                IsBusy = true;

                return await Task.Run(() =>
                {
                    using (var registration = token.Register(Abort))
                    {
                        // The Cancel button and the token registration both lead to Abort, so the
                        // operator and the caller can each stop the payment.
                        OnDisplayMessage?.Invoke(this, ConfigRes.MSG_BUSY_WITH_PAYMENT, null, new IButton[]
                            {
                                new EFTButton(EFTButtonPosition.Left, ConfigRes.DlgCancel, _ => Abort(), 180, false)
                            });
                        // Amount checks, recovery and error handling all take place in
                        // StartTransaction.
                        return StartTransaction(TransactionType.Purchase, amountInCents, bucket);
                    }
                }, token).ConfigureAwait(false);
            }
            catch (CyviViaException ex)
            {
                var result = ToTransactionResult(ex.TransactionResult);
                result.Result = TransactionResultEnum.Failed;
                result.Message = ex.Message;
                return result;
            }
#pragma warning disable CA1031 // Do not catch general exception types
            finally
            {
                IsBusy = false;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        public async Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken token)
        {
            try
            {
                WriteToLog($"Refund started: {amountInCents}");

                IsBusy = true;

                return await Task.Run(() =>
                {
                    using (var registration = token.Register(Abort))
                    {
                        // Same flow as SendPayment, differing only in message and transaction
                        // type.
                        OnDisplayMessage?.Invoke(this, ConfigRes.MSG_BUSY_WITH_REFUND, null, new IButton[]
                            {
                                new EFTButton(EFTButtonPosition.Left, ConfigRes.DlgCancel, _ => Abort(), 180, false)
                            });
                        return StartTransaction(TransactionType.Refund, amountInCents, bucket);
                    }
                }, token).ConfigureAwait(false);
            }
            catch (CyviViaException ex)
            {
                var result = ToTransactionResult(ex.TransactionResult);
                result.Result = TransactionResultEnum.Failed;
                result.Message = ex.Message;
                return result;
            }
#pragma warning disable CA1031 // Do not catch general exception types
            finally
            {
                IsBusy = false;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        public void Dispose()
        {
            // Blocks until Disconnect finishes, which only clears the Connected flag and raises
            // OnStateChanged.
            Disconnect().Wait();
        }

        private TransactionResult StartTransaction(TransactionType type, int amountInCents, IBucket bucket)
        {
            // Amounts are checked before any terminal call: 0 or below is rejected, and so is
            // anything above 999999 cents. For example, 1000000 is returned as Aborted, while
            // 999999 is sent to the terminal.
            if (amountInCents <= 0)
            {
                return new TransactionResult(TransactionResultEnum.Aborted, string.Format(ConfigRes.AmountOutOfRange, 0, 10000), bucket.ReceiptNumber, amountInCents, CardType.Unknown);
            }
            if (amountInCents > 999999)
            {
                return new TransactionResult(TransactionResultEnum.Aborted, string.Format(ConfigRes.AmountOutOfRange, 0, 10000), bucket.ReceiptNumber, amountInCents, CardType.Unknown);
            }

            _receiptType = ReceiptType.CustomerReceipt;
            try
            {
                // Set before the call so that OnPrint drops receipts for other orders that
                // _brivaLor reports while this one runs.
                _activeReceiptNumber = bucket.ReceiptNumber;
                var transaction = _brivaLor.StartTransaction(type, amountInCents, bucket.ReceiptNumber);

                // Only TransactionCallFailed starts the wait and recovery path; every other status
                // is converted directly.
                if (transaction.Result == TransactionStatus.TransactionCallFailed)
                {
                    // While the link is down, TestConnection is polled every 5 seconds, blocking
                    // this thread. The Cancel button cancels cts, and after the next sleep the
                    // loop throws. That exception, or any exception from TestConnection, marks the
                    // transaction Disconnected, which ToTransactionResult maps to Failed.
                    if(!_brivaLor.Connected)
                    {
                        try
                        {
                            var cts = new CancellationTokenSource();

                            var retryButton = new EFTButton(EFTButtonPosition.Left, ConfigRes.DlgCancel, _ => cts.Cancel(), 90, false);

                            OnDisplayMessage?.Invoke(this, ConfigRes.TerminalDisconnectedWaiting, null, retryButton);

                            while (!_brivaLor.TestConnection(cts.Token).Result)
                            {
                                Thread.Sleep(5000);
                                if (cts.IsCancellationRequested)
                                {
                                    throw new Exception("Canceled wait");
                                }
                            }
                        }
                        catch (Exception)
                        {
                            transaction.Result = TransactionStatus.Disconnected;
                        }
                    }

                    // Checked again after the wait, so recovery runs only if the link is up,
                    // whether it was up from the start or came back during polling.
                    if (_brivaLor.Connected)
                    {

                        OnDisplayMessage?.Invoke(this, ConfigRes.MSG_START_RECOVERY, null);

                        // Sets the message used when recovery does not replace the transaction:
                        // the description of the TransactionCallFailed status.
                        transaction.Reason = Tools.GetTransactionStatusDescription(transaction.Result);

                        Thread.Sleep(1000);

                        // The recovered transaction is used only when its OrderRef and amount
                        // match this bucket. For example, with bucket receipt "A" and 1250 cents,
                        // a recovery for "A" and 1250 replaces the result, but one for "A" and
                        // 1000 does not.
                        var recoveryTransaction = _brivaLor.RecoveryV2();

                        if (recoveryTransaction.IsRecovery)
                        {
                            if (recoveryTransaction?.OrderRef == bucket.ReceiptNumber &&
                                recoveryTransaction?.AmountInCents == amountInCents)
                            {
                                transaction = recoveryTransaction;
                            }
                        }

                        if (recoveryTransaction.IsRecovery)
                        {
                            // A recovery result for another order or amount leaves this
                            // transaction failed with the RecoveryReprint reason. The mismatched
                            // result goes to OnRecovery so the host can handle that other
                            // transaction.
                            if (recoveryTransaction?.OrderRef != bucket.ReceiptNumber ||
                                recoveryTransaction?.AmountInCents != amountInCents)
                            {

                                transaction = new CyviViaTransactionResult(
                                    TransactionStatus.TransactionCallFailed,
                                    amountInCents,
                                    bucket.ReceiptNumber,
                                    null, null,
                                    TransactionStatus.TransactionCallFailed,
                                    null,
                                    false);

                                transaction.Reason = ConfigRes.RecoveryReprint;

                                OnRecovery?.Invoke(this, ToTransactionResult(recoveryTransaction));
                            }
                        }

                        // A non-recovery result that matches is also used; one that does not match
                        // leaves the original failed transaction in place.
                        if (recoveryTransaction.IsRecovery == false)
                        {
                            if (recoveryTransaction?.OrderRef == bucket.ReceiptNumber &&
                                recoveryTransaction?.AmountInCents == amountInCents)
                            {
                                transaction = recoveryTransaction;
                            }
                        }
                    }
                }

                return ToTransactionResult(transaction);
            }
            catch (System.Net.WebException ex)
            {
                WriteToLog($"StartTransaction: WebException: {ex.Message}", ex);
                return new TransactionResult(TransactionResultEnum.Failed, ConfigRes.TerminalOffline, bucket.ReceiptNumber, CardType.Unknown);
            }
            catch (Exception ex)
            {
                WriteToLog($"StartTransaction: Exception: {ex.Message}", ex);
                // Any other failure asks the operator to decide, and this blocks until a button is
                // pressed.
                return OnPaymentException(ex.Message, amountInCents, bucket.ReceiptNumber);
            }
            
        }


        /// <summary>
        /// The caller-info attributes fill in the calling file, member and line, so each log entry
        /// points to where WriteToLog was called rather than to this method.
        /// </summary>
        private void WriteToLog(string message, Exception ex = null, [CallerFilePath] string callerFilePath = null, [CallerMemberName] string methodName = null, [CallerLineNumber] int lineNumber = 0)
        {
            OnLogLine?.Invoke(message, ex, callerFilePath, methodName, lineNumber);
        }

        private static string AssemblyDirectory()
        {
            // CodeBase is a file URI whose path is escaped, so a folder "My App" appears as
            // "My%20App"; UnescapeDataString restores it before the directory name is taken.
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        private static string AssemblyVersion()
        {
            try
            {
                // Returns null when Version is null, and an empty string if reading the assembly
                // name throws.
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch
            {
                return "";
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Checks three locations in order: a Certs folder beside certPath, a Certs folder inside
        /// it, then certPath itself. For certPath C:\App\bin these are C:\App\Certs,
        /// C:\App\bin\Certs and C:\App\bin. If none exists, the second path is returned so the load
        /// error names it.
        /// </summary>
        private string FindCert(string certPath, string fileName)
        {
            var certPathPlusIntegration = Path.GetFullPath(Path.Combine(certPath, "..", "Certs", fileName));
            var cerPathPlusCerts = Path.GetFullPath(Path.Combine(certPath, "Certs", fileName));
            var cerPathAndFile = Path.GetFullPath(Path.Combine(certPath, fileName));

            if (File.Exists(certPathPlusIntegration)) return certPathPlusIntegration;
            if (File.Exists(cerPathPlusCerts)) return cerPathPlusCerts;
            if (File.Exists(cerPathAndFile)) return cerPathAndFile;
            return cerPathPlusCerts;
        }

        private X509Certificate2 GetX509Certificate(string certPath, bool testEnvironment, int attempt = 0)
        {
            var cyviViaCert = FindCert(certPath, "Aca_Client.p12");
            var cyviViaCertPassword = Tools.ConvertToSecureString(CertPassword);

            WriteToLog($"Loading CyviVia certificate: {cyviViaCert}");

            try
            {
                // MachineKeySet places the private key in the machine key store, PersistKeySet
                // keeps it there after the object is disposed, and Exportable allows the key to be
                // exported.
                var cyviViaCertificate = new X509Certificate2(cyviViaCert, cyviViaCertPassword,
                                                                    X509KeyStorageFlags.MachineKeySet |
                                                                    X509KeyStorageFlags.Exportable |
                                                                    X509KeyStorageFlags.PersistKeySet
                                                                   );

                WriteToLog($"CyviVia certificate expires on: {cyviViaCertificate.NotAfter:s}");

                // NotAfter is in local time, so it is compared with DateTime.Now. An expired
                // certificate is disposed before the throw so its handle is released.
                if (DateTime.Now > cyviViaCertificate.NotAfter)
                {
                    var certDate = cyviViaCertificate.NotAfter;
                    cyviViaCertificate.Dispose();
                    throw new Exception($"CyviVia certificate expired on: {certDate:s}");
                }

                return cyviViaCertificate;
            }
            catch (Exception ex)
            {
                WriteToLog("Failed to load CyviVia certificate: " + ex.Message + " " + ex.InnerException?.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Numbering starts at 2: if "log.txt" exists, "log2.txt" is tried, then "log3.txt", until
        /// a name is free.
        /// </summary>
        public string GetNextAvailableFilename(string filename)
        {
            if (!File.Exists(filename))
            {
                return filename;
            }

            int i = 1;
            string newFilename;

            do
            {
                i++;
                newFilename = CreateNumberedFilename(filename, i);
            } while (File.Exists(newFilename));

            return newFilename;
        }

        private string CreateNumberedFilename(string filename, int number)
        {
            // GetDirectoryName returns null for a root path, so an empty string is used and
            // Path.Combine produces a bare file name.
            string directory = Path.GetDirectoryName(filename) ?? "";
            string filenameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
            string extension = Path.GetExtension(filename);
            return Path.Combine(directory, $"{filenameWithoutExtension}{number}{extension}");
        }

        private bool OnPrint(bool isMerchantReceipt, List<string> lines, CyviViaTransactionResult transaction)
        {
            // While an order is active, a non-recovery receipt for a different OrderRef is
            // skipped. Returning true reports it as handled so _brivaLor does not treat the skip
            // as a print failure.
            if (!transaction.IsRecovery && _activeReceiptNumber != null && transaction.OrderRef != _activeReceiptNumber)
            {
                return true;
            }

            var printLines = new List<PrintLine>();

            foreach(var line in lines)
            {
                // Lines are trimmed and printed with no formatting flags set.
                printLines.Add(new PrintLine(line.Trim(), false, false, false));
            }
            // The first merchant receipt switches the type for the rest of the operation, so any
            // later receipt is also labelled merchant.
            if (isMerchantReceipt && _receiptType == ReceiptType.CustomerReceipt)
            {
                _receiptType = ReceiptType.MerchantReceipt;
            }

            // Returns the host printer's result, or true when no print handler is set.
            return OnPrintReceipt?.Invoke(this, new EFTReceipt(transaction.OrderRef, _receiptType, printLines, required: true)) ?? true;

        }

        private void Abort()
        {
            try
            {
                // Exceptions are logged and swallowed because Abort runs from token callbacks and
                // button handlers, where a throw would escape into cancellation or the UI.
                WriteToLog("Cancel on ECR pressed");
                _brivaLor.Abort();
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception ex)
#pragma warning restore CA1031 // Do not catch general exception types
            {
                WriteToLog(ex.Message, ex);
            }
        }

        /// <summary>
        /// Blocks the calling thread until the operator presses Yes or No; if OnDisplayMessage is
        /// unset, no buttons appear and the result stays Failed.
        /// </summary>
        private TransactionResult OnPaymentException(string exception, int amountInCents, string receiptNumber)
        {
            TransactionResult result = new TransactionResult(TransactionResultEnum.Failed, exception, receiptNumber, amountInCents, CardType.Unknown);

            AutoResetEvent buttonPressed = new AutoResetEvent(false);

            // Yes sends a synthetic TransactionCallFailed result, with status
            // InConsistentV1Response, to _brivaLor.Recovery for this order and amount; if that
            // throws, result keeps the original failure message. No replaces the result with a
            // fixed failure text. Both buttons release the waiting thread.
            OnDisplayMessage?.Invoke(this, $"{ConfigRes.RetryOrManualApproveTransaction}", null, new IButton[]
            {
                new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgYes, _ => { try { result = ToTransactionResult(_brivaLor.Recovery(new CyviViaTransactionResult(TransactionStatus.TransactionCallFailed, amountInCents, receiptNumber, null, null, TransactionStatus.InConsistentV1Response, null, false))); } catch (Exception ex) { WriteToLog(ex.Message, ex); } buttonPressed.Set(); }, 0, true, false),
                new EFTButton(EFTButtonPosition.Right, ConfigRes.DlgNo, _ => { result = new TransactionResult(TransactionResultEnum.Failed, "Unable to retreive transaction result", receiptNumber, amountInCents, CardType.Unknown); buttonPressed.Set(); }, 0, false, true)
            });

            if (OnDisplayMessage != null)
                buttonPressed.WaitOne();

            return result;
        }

        private TransactionResult ToTransactionResult(CyviViaTransactionResult transaction)
        {
            TransactionResultEnum eftResult;

            // Success maps to Success; TransactionCallFailed and NotExecutedOnPaymentServer map to
            // Aborted; Disconnected and every other status map to Failed.
            switch (transaction.Result)
            {
                case TransactionStatus.Success:
                    eftResult = TransactionResultEnum.Success;
                    break;
                case TransactionStatus.TransactionCallFailed:
                case TransactionStatus.NotExecutedOnPaymentServer:
                    eftResult = TransactionResultEnum.Aborted;
                    break;
                case TransactionStatus.Disconnected:
                    eftResult = TransactionResultEnum.Failed;
                    break;
                default:
                    eftResult = TransactionResultEnum.Failed;
                    break;
            }

            // The message is based on Status, not Result, and stays empty when Status is Success;
            // a Reason already set takes precedence.
            string msg = "";
            if (transaction.Status != TransactionStatus.Success)
            {
                if (transaction.Reason != null)
                {
                    msg = transaction.Reason;
                }
                else
                {
                    // Changes the passed transaction itself, so InConsistentV1Response is
                    // reported, and remains afterwards, as NotExecutedOnPaymentServer.
                    if (transaction.Status == TransactionStatus.InConsistentV1Response)
                    {
                        transaction.Status = TransactionStatus.NotExecutedOnPaymentServer;
                    }
                    msg = Tools.GetTransactionStatusDescription(transaction.Status);
                }
            }

            // Unlike OnPrint, receipt lines are not trimmed here, and the query is lazy, so it is
            // evaluated only when the receipts are enumerated.
            var receipts = transaction.Receipts.Select(r => new EFTReceipt(transaction.OrderRef, r.IsMerchantReceipt ? ReceiptType.MerchantReceipt : ReceiptType.CustomerReceipt, r.Lines.Select(l => new PrintLine(l, false, false, false)), required: true));

            // Card information comes from the card AID and the application's preferred name.
            return new TransactionResult(eftResult, msg, transaction.OrderRef, transaction.AmountInCents, receipts, CardTypeHelper.GetCardInfo(transaction.AidCard, transaction.AppPreferredName));
        }
    }
}
