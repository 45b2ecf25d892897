/*
 * Contract for terminal drivers. The host assigns callbacks for display, receipts, journals,
 * logging and recovery, calls Init and Connect, and then starts payments, refunds, reprints and
 * reconciliations, each returning a Task and taking a CancellationToken.
 */
using ZenroNo;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace EFTServer.Terminal
{
    public interface ITerminal : IDisposable
    {
        string Id { get; set; }
        bool IsBusy { get; }

        RecoveryDelegate OnRecovery { set; }

        /// <summary>
        /// CanBeNull marks the callbacks a host may leave unset; DemoTerminal calls every callback
        /// with ?.Invoke.
        /// </summary>
        [CanBeNull] DisplayMessageDelegate OnDisplayMessage { set; }

        [CanBeNull] JournalPrinterDelegate OnJournalPrinter { set; }

        [CanBeNull] EJournalDelegate OnEJournal { set; }

        [CanBeNull] PrintReceiptDelegate OnPrintReceipt { set; }

        LogLineDelegate OnLogLine { set; }

        bool Connected { get; }

        Action OnStateChanged { get; set; }

        void WebCallback(string json);

        Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken abortToken);

        Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken);

        Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken abortToken);
        /// <summary>
        /// Amounts are whole cents. DemoTerminal reports an abort as a TransactionResult with
        /// Aborted instead of letting the cancellation escape.
        /// </summary>
        Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken abortToken);
        Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken abortToken);
        Task<List<string>> TerminalInfo(CancellationToken abortToken);
        Task<bool> Init(string id, ISocketCreator socketCreator, IConfiguration configuration, bool testEnvironment, ITerminalHost terminalHost);

        Task<bool> Disconnect();

        Task<bool> Connect(CancellationToken abortToken);
    }
}
