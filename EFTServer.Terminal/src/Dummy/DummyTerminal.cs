/*
 * Stands in for a payment terminal with no device behind it: each payment, refund, reprint and
 * reconciliation call returns an already completed task holding a success result tagged with the
 * bucket's receipt number. Connect and Disconnect only flip Connected and raise OnStateChanged,
 * and Dispose goes through Disconnect. Cancellation tokens and amounts are never read, so callers
 * never see an abort or a decline from this class.
 */
using ZenroNo;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EFTServer.Terminal.Dummy
{
    [EFTTerminal("Dummy", TerminalType.Geintegreerd, TerminalSupport.Payment | TerminalSupport.RefundOnDevice)]
    public class DummyTerminal : ITerminal, IDisposable
    {
        public string Id { get; set; }

        /// <summary>
        /// Always false, so a host never has to wait for this terminal to become free.
        /// </summary>
        public bool IsBusy => false;

        public RecoveryDelegate OnRecovery { private get; set; }

        public DisplayMessageDelegate OnDisplayMessage { private get; set; }

        public PrintReceiptDelegate OnPrintReceipt { get; set; }

        public JournalPrinterDelegate OnJournalPrinter { get; set; }

        public EJournalDelegate OnEJournal { get; set; }

        public LogLineDelegate OnLogLine { get; set; }

        public bool Connected { get; set; }
        public Action OnStateChanged { get; set; }

        public DummyTerminal()
        {
        }

        public DummyTerminal(string id)
        {
            Id = id;
        }

        public Task<List<string>> TerminalInfo(CancellationToken abortToken)
        {
            return Task.FromResult(new List<string>() { "Dummy Terminal" });
        }

        public void WebCallback(string json)
        {
        }

        public Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken token)
        {
            return Task.FromResult(new TransactionResult(TransactionResultEnum.Success, ConfigRes.TransactionSuccess, bucket.ReceiptNumber));
        }

        public Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken)
        {
            // The report is keyed by the bucket's shift number as text, so shift 7 gives "7",
            // together with this terminal's Id.
            return Task.FromResult(new ReconciliationReport($"{bucket.ShiftNumber}", Id));
        }

        public Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken token)
        {
            return Task.FromResult(new TransactionResult(TransactionResultEnum.Success, ConfigRes.TransactionSuccess, bucket.ReceiptNumber));
        }

        public Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken token)
        {
            // The amount is not checked, so zero or negative cents succeed as well.
            return Task.FromResult(new TransactionResult(TransactionResultEnum.Success, ConfigRes.TransactionSuccess, bucket.ReceiptNumber));
        }

        public Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken token)
        {
            return Task.FromResult(new TransactionResult(TransactionResultEnum.Success, ConfigRes.TransactionSuccess, bucket.ReceiptNumber));
        }

        public Task<bool> Init(string id, ISocketCreator socketCreator, IConfiguration configuration, bool testEnvironment, ITerminalHost host)
        {
            // Init overwrites any Id given to the constructor, ignores the socket creator,
            // configuration, test flag and host, and always reports success.
            Id = id;
            return Task.FromResult(true);
        }

        public Task<bool> Disconnect()
        {
            Connected = false;
            // Raised after Connected changes, so handlers read the new value; with no subscriber
            // nothing is invoked.
            OnStateChanged?.Invoke();

            return Task.FromResult(true);
        }

        public Task<bool> Connect(CancellationToken token)
        {
            Connected = true;
            OnStateChanged?.Invoke();

            return Task.FromResult(true);
        }

        public void Dispose()
        {
            // Disconnect returns an already completed task, so Wait does not block; disposing
            // therefore also sets Connected to false and raises OnStateChanged.
            Disconnect().Wait();
        }
    }
}
