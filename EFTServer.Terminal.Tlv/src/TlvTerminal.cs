/*
 * Adapts the TLV client layer to the ITerminal contract. Init starts a TlvClientManager listening
 * on the configured port and keeps the most recently connected TlvClient. That client's
 * information reports update _lastMessage and are shown through OnDisplayMessage together with the
 * current Cancel button. Payments and refunds share Transaction, which sends a start request and,
 * when no response object comes back, asks for the last transaction status instead. Reprint and
 * reconciliation request tickets and pass them through TicketResult, and each parsed receipt is
 * handed to OnPrintReceipt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Comm.Tlv;
using EFTServer.Comm.Tlv.Messages;
using EFTServer.Comm.Tlv.Messages.Groups;
using ZenroNo;

namespace EFTServer.Terminal.Tlv;

/// <summary>
/// A TLV payment terminal. EFTServer listens on the configured port and the terminal connects in;
/// what it shows while a transaction runs arrives as information reports.
/// </summary>
[EFTTerminal("Tlv", TerminalType.Geintegreerd, TerminalSupport.Payment | TerminalSupport.Refund | TerminalSupport.Reprint |
    TerminalSupport.Reconciliation | TerminalSupport.TerminalInfo)]
public class TlvTerminal : ITerminal
{
    private TlvClientManager _manager;
    private TlvClient _client;
    /// <summary>
    /// Stage text of the latest information report; it is cleared at each transaction start and
    /// used as the message when results are parsed.
    /// </summary>
    private string _lastMessage;
    private IButton _cancelButton;

    public string Id { get; set; }
    public bool IsBusy { get; private set; }
    public RecoveryDelegate OnRecovery { private get; set; }
    public DisplayMessageDelegate OnDisplayMessage { private get; set; }
    public JournalPrinterDelegate OnJournalPrinter { private get; set; }
    public EJournalDelegate OnEJournal { private get; set; }
    public PrintReceiptDelegate OnPrintReceipt { private get; set; }
    public LogLineDelegate OnLogLine { private get; set; }
    /// <summary>
    /// True only when a client exists and reports a terminal id.
    /// </summary>
    public bool Connected => _client?.TerminalId != null;
    public Action OnStateChanged { get; set; }

    public Task<bool> Init(string id, ISocketCreator socketCreator, IConfiguration configuration, bool testEnvironment, ITerminalHost terminalHost)
    {
        Id = id;
        _manager = new TlvClientManager((message, ex, file, method, line) => OnLogLine?.Invoke(message, ex, file, method, line));
        _manager.OnClientConnected += client =>
        {
            // Subscribes only when a different client object connects, so the same client
            // connecting again does not add a second report handler.
            if (_client != client)
            {
                _client = client;
                client.OnInformationReport += report =>
                {
                    _lastMessage = report.StageMessage;
                    OnDisplayMessage?.Invoke(this, report.StageMessage, null, _cancelButton);
                };
            }

            OnStateChanged?.Invoke();
        };
        _manager.OnClientDisconnected += client => OnStateChanged?.Invoke();
        // The cast throws if the configuration is not this package's Configuration.
        _manager.StartListener(((Configuration) configuration).ListeningPort, socketCreator);
        return Task.FromResult(true);
    }

    /// <summary>
    /// The terminal connects in by itself; this waits for it until the token ends.
    /// </summary>
    public async Task<bool> Connect(CancellationToken abortToken)
    {
        // Polls every 200 ms; the delay itself ignores the token, so a cancel is seen at the next
        // check.
        while (!Connected && !abortToken.IsCancellationRequested)
            await Task.Delay(200).ConfigureAwait(false);
        return Connected;
    }

    public Task<bool> Disconnect()
    {
        return Task.FromResult(true);
    }

    public Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken abortToken) =>
        Transaction(amountInCents, bucket, TransactionType.Payment, abortToken);

    public Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken abortToken) =>
        Transaction(amountInCents, bucket, TransactionType.Refund, abortToken);

    /// <summary>
    /// Runs one transaction; the abort token, and the Cancel button that comes with the terminal's
    /// information reports, ask the terminal to cancel it. When no answer comes,
    /// the terminal's last transaction status gives the outcome if it is this transaction's.
    /// </summary>
    private async Task<TransactionResult> Transaction(int amountInCents, IBucket bucket, TransactionType transactionType, CancellationToken abortToken)
    {
        // Captured once, so the cancel action and all requests of this transaction go to the same
        // client even if another one connects meanwhile.
        var client = _client;
        // DateTime ticks serve as the transaction id that is later passed to
        // LastTransactionStatus.
        var transactionId = (ulong) DateTime.Now.Ticks;
        _lastMessage = null;
        Action cancel = () => client.Cancel(CancelReason.Manual).NoWait();
        _cancelButton = new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgCancel, _ => cancel());
        IsBusy = true;
        try
        {
            TransactionResponse response;
            // Disposing the registration after the await means a token cancelled later no longer
            // sends Cancel.
            using (abortToken.Register(cancel))
                response = await client.StartTransaction((uint) amountInCents, bucket.ReceiptNumber, transactionType, transactionId).ConfigureAwait(false);
            if (response != null)
            {
                var receipts = Print(response.TicketData, bucket.ReceiptNumber);
                return Tools.ParseTransactionResult(response.TransactionResult, response.ResultCode, _lastMessage, Tools.ExtractCardType(receipts),
                    amountInCents, bucket.ReceiptNumber, receipts);
            }

            var status = await client.LastTransactionStatus(transactionId).ConfigureAwait(false);
            var information = status?.TransactionInformation;
            // The status counts only when it names this receipt number and amount, e.g. reference
            // "1234" and 999 cents for a 9.99 payment on receipt 1234; a null status or null
            // information fails the check.
            if (information?.MerchantTransactionReference == bucket.ReceiptNumber && information.Amount == amountInCents)
                return Tools.ParseTransactionResult(information.TransactionResult, status.ResultCode, _lastMessage, CardType.Unknown,
                    amountInCents, bucket.ReceiptNumber, new List<EFTReceipt>());
            return new TransactionResult(TransactionResultEnum.Unknown, ConfigRes.TransactionResultUnknown, bucket.ReceiptNumber);
        }
        catch (Exception ex)
        {
            OnLogLine?.Invoke(ex.Message, ex);
            // Any exception, such as no client being connected, ends as Aborted with its message
            // appended.
            return new TransactionResult(TransactionResultEnum.Aborted, ConfigRes.TransactionAborted + "\r\n" + ex.Message, bucket.ReceiptNumber);
        }
        finally
        {
            // Cleared on every exit, so later information reports show no Cancel button.
            _cancelButton = null;
            IsBusy = false;
        }
    }

    public async Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken abortToken)
    {
        var response = await _client.LastTransactionTicket().ConfigureAwait(false);
        return TicketResult(response.ResultCode, response.TicketData, bucket);
    }

    public async Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken abortToken)
    {
        // ZTotals are requested; the response's tickets are printed as the reconciliation output.
        var response = await _client.Totals(TotalsType.ZTotals).ConfigureAwait(false);
        return TicketResult(response.ResultCode, response.TicketData, bucket);
    }

    /// <summary>
    /// The answer to a ticket request: its tickets are printed, and a result code other than OK
    /// is the failure.
    /// </summary>
    private TransactionResult TicketResult(ResultCode resultCode, List<TicketData> tickets, IBucket bucket)
    {
        // Any code other than ResultOK returns without printing, even when tickets came back.
        if (resultCode != ResultCode.ResultOK)
        {
            var (result, message) = Tools.ParseResultCode(resultCode, _lastMessage);
            return new TransactionResult(result, message, bucket.ReceiptNumber);
        }

        return new TransactionResult(TransactionResultEnum.Success, ConfigRes.TransactionSuccess, bucket.ReceiptNumber, Print(tickets, bucket.ReceiptNumber));
    }

    private List<EFTReceipt> Print(List<TicketData> tickets, string receiptNumber)
    {
        // A null ticket list gives no receipts; ToList makes the parse run once before printing
        // and returning.
        var receipts = Tools.ParseReceipts(tickets ?? new List<TicketData>(), receiptNumber).ToList();
        foreach (var receipt in receipts)
            OnPrintReceipt?.Invoke(this, receipt);
        return receipts;
    }

    public Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken)
    {
        // The attribute does not list ReconciliationReport support, and calls here always throw.
        throw new NotSupportedException();
    }

    public async Task<List<string>> TerminalInfo(CancellationToken abortToken)
    {
        var info = await _client.VersionInformation(Comm.Tlv.ApplicationId.Ctap).ConfigureAwait(false);
        var lines = new List<string>
        {
            $"Terminal: {_client.TerminalId}",
            $"Logical id: {info.TerminalLogicalId}",
            $"Serial number: {info.TerminalSerialNumber}",
            $"Version: {info.VersionString} ({info.VersionNumber})"
        };
        // Missing extra information adds no lines instead of failing.
        lines.AddRange(info.ExtraInformation?.Select(e => $"{e.Name}: {e.Value}") ?? Enumerable.Empty<string>());
        return lines;
    }

    public void WebCallback(string json)
    {
    }

    public void Dispose()
    {
        // Stop's task is not awaited; Dispose returns at once.
        _manager?.Stop().NoWait();
    }
}
