/*
 * Adapts Vx820Comm to the ITerminal contract. Each request to the device gets the next value of
 * _requestId, incremented before use. Payment, refund and reprint run through CardService, which
 * resets the receipt number, receipt list and display text that the print, display and journal
 * callbacks set up in Init read and fill while the request runs. The result combines the overall
 * result, the last display text, the collected receipts and the used card circuit. Reconciliation
 * builds its own merchant receipt from the circuit totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Comm.Vx820;
using EFTServer.Comm.Vx820.Commands;
using ZenroNo;

namespace EFTServer.Terminal.Vx820
{
	/// <summary>
	/// The Vx820 payment terminal, driven over Vx820Comm; its display, print and journal output
	/// arrive as device requests and are handed on to the terminal's delegates.
	/// </summary>
	[EFTTerminal("Vx820", TerminalType.Geintegreerd, TerminalSupport.Payment | TerminalSupport.Refund | TerminalSupport.Reprint |
		TerminalSupport.Reconciliation | TerminalSupport.ReconciliationWithParam | TerminalSupport.ReconciliationReport | TerminalSupport.TerminalInfo)]
	public class Vx820Terminal : ITerminal
	{
		private Vx820Comm _comm;
		private Configuration _configuration;
		/// <summary>
		/// Shared counter for request ids; Connect, CardService, aborts, reconciliation and
		/// TerminalInfo each take a fresh value with a pre-increment.
		/// </summary>
		private int _requestId;
		private string _receiptNumber;
		private string _lastDisplayText;
		/// <summary>
		/// Replaced by CardService with a new list for each card service request, then filled by
		/// OnPrint.
		/// </summary>
		private List<EFTReceipt> _receipts = new List<EFTReceipt>();
		private IButton _cancelButton;

		public string Id { get; set; }
		public bool IsBusy { get; private set; }
		public RecoveryDelegate OnRecovery { private get; set; }
		public DisplayMessageDelegate OnDisplayMessage { private get; set; }
		public JournalPrinterDelegate OnJournalPrinter { private get; set; }
		public EJournalDelegate OnEJournal { private get; set; }
		public PrintReceiptDelegate OnPrintReceipt { private get; set; }
		public LogLineDelegate OnLogLine { private get; set; }
		public bool Connected { get; private set; }
		public Action OnStateChanged { get; set; }

		public Task<bool> Init(string id, ISocketCreator socketCreator, IConfiguration configuration, bool testEnvironment, ITerminalHost terminalHost) {
			Id = id;
			_configuration = (Configuration) configuration;
			_comm = new Vx820Comm(socketCreator, _configuration.Address, _configuration.Port, _configuration.ListeningPort, terminalHost.WorkStationID,
				_configuration.LanguageCode, (message, ex, file, method, line) => OnLogLine?.Invoke(message, ex, file, method, line));
			_comm.OnPrint = output => {
				// Device print output becomes a customer receipt tagged with the current receipt
				// number and is kept for the transaction result.
				var receipt = Tools.ParseReceipt(output, _receiptNumber, ReceiptType.CustomerReceipt);
				_receipts.Add(receipt);
				// Returns false when no OnPrintReceipt handler is set.
				return OnPrintReceipt?.Invoke(this, receipt) ?? false;
			};
			_comm.OnDisplayMessage = output => {
				// Display lines are joined with CRLF and kept as the text used when the result is
				// parsed.
				_lastDisplayText = string.Join("\r\n", output.TextLine.Select(l => l.Data));
				return OnDisplayMessage?.Invoke(this, _lastDisplayText, null, _cancelButton) ?? false;
			};
			// Journal output is parsed as a merchant receipt, but only its lines go to the journal
			// printer.
			_comm.OnJournal = output => OnJournalPrinter?.Invoke(this, Tools.ParseReceipt(output, _receiptNumber, ReceiptType.MerchantReceipt).Lines) ?? false;
			return Task.FromResult(true);
		}

		public async Task<bool> Connect(CancellationToken abortToken) {
			var status = await _comm.GetStatus(++_requestId).ConfigureAwait(false);
			// A null status or any result other than Success counts as not connected.
			SetConnected(status?.OverallResult == OverallResult.Success);
			return Connected;
		}

		public Task<bool> Disconnect() {
			// Only the flag changes; nothing is sent to the device.
			SetConnected(false);
			return Task.FromResult(true);
		}

		private void SetConnected(bool connected) {
			// OnStateChanged fires only on an actual change.
			if (Connected == connected)
				return;
			Connected = connected;
			OnStateChanged?.Invoke();
		}

		public Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken abortToken) =>
			CardService(id => _comm.CardPayment(amountInCents, bucket.ShiftNumber, bucket.ReceiptNumber, id), bucket, amountInCents, abortToken);

		public Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken abortToken) =>
			CardService(id => _comm.PaymentRefund(amountInCents, bucket.ShiftNumber, bucket.ReceiptNumber, id), bucket, amountInCents, abortToken);

		public Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken abortToken) =>
			CardService(id => _comm.Reprint(bucket.ShiftNumber, id), bucket, null, abortToken);

		/// <summary>
		/// Runs one card service request; the abort token, and for a payment or refund the Cancel
		/// button that comes with the device's display texts, send an AbortRequest to the device.
		/// </summary>
		private async Task<TransactionResult> CardService(Func<int, Task<CardServiceResponse>> send, IBucket bucket, int? amountInCents, CancellationToken abortToken) {
			// Taken before the abort action is built; that action draws its own later id from the
			// counter.
			var requestId = ++_requestId;
			_receiptNumber = bucket.ReceiptNumber;
			_receipts = new List<EFTReceipt>();
			_lastDisplayText = null;
			Action abort = () => _comm.AbortRequest(++_requestId);
			// Reprint passes no amount, so it gets no Cancel button, though the abort token still
			// aborts it.
			_cancelButton = amountInCents == null ? null : new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgCancel, _ => abort());
			IsBusy = true;
			try {
				CardServiceResponse response;
				// The registration is disposed once the request completes, so later cancellation
				// sends no AbortRequest.
				using (abortToken.Register(abort))
					response = await send(requestId).ConfigureAwait(false);
				// A null response is passed on as a null overall result for Tools.ParseResult to
				// map.
				var (result, message) = Tools.ParseResult(response?.OverallResult, _lastDisplayText);
				var circuit = response?.Tender?.Authorisation?.CardCircuit;
				return new TransactionResult(result, message, bucket.ReceiptNumber, amountInCents, _receipts, Vx820CardParser.GetUsedCard(circuit));
			}
			catch (Exception ex) {
				OnLogLine?.Invoke(ex.Message, ex);
				// Exceptions end as Aborted with the message appended; the receipts collected so
				// far are not included.
				return new TransactionResult(TransactionResultEnum.Aborted, ConfigRes.TransactionAborted + "\r\n" + ex.Message, bucket.ReceiptNumber);
			}
			finally {
				_cancelButton = null;
				IsBusy = false;
			}
		}

		public async Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken abortToken) {
			var response = await _comm.Reconciliation(bucket.ShiftNumber, ++_requestId).ConfigureAwait(false);
			var (result, message) = Tools.ParseResult(response?.OverallResult, null);
			if (result != TransactionResultEnum.Success)
				return new TransactionResult(result, message, bucket.ReceiptNumber);
			var lines = new List<PrintLine> { new PrintLine("RECONCILIATION"), new PrintLine("Shift " + response.Reconciliation?.ShiftNumber) };
			// Missing reconciliation data adds no circuit lines.
			foreach (var total in response.Reconciliation?.CircuitTotals ?? new List<ServiceResponse.ServiceResponseReconciliation.CircuitTotal>())
				lines.Add(new PrintLine(Helper.Receipt2Part($"{Vx820CardParser.GetCardName(total.CardCircuit)} {total.NumberOfPayments}x",
					total.TotalAmount?.Value.ToString("0.00", CultureInfo.InvariantCulture) + " " + total.TotalAmount?.Currency, 40)));
			var receipt = new EFTReceipt(bucket.ReceiptNumber, ReceiptType.MerchantReceipt, lines);
			OnPrintReceipt?.Invoke(this, receipt);
			return new TransactionResult(result, message, bucket.ReceiptNumber, receipt);
		}

		public async Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken) {
			var response = await _comm.Reconciliation(bucket.ShiftNumber, ++_requestId).ConfigureAwait(false);
			// Falls back to the bucket's shift number when the device returns no reconciliation.
			var report = new ReconciliationReport(response?.Reconciliation?.ShiftNumber ?? bucket.ShiftNumber.ToString(), Id);
			foreach (var total in response?.Reconciliation?.CircuitTotals ?? new List<ServiceResponse.ServiceResponseReconciliation.CircuitTotal>())
				report.Add(new ReconciliationCard(Vx820CardParser.GetUsedCard(total.CardCircuit), false, total.NumberOfPayments, total.TotalAmount?.Value ?? 0));
			return report;
		}

		public async Task<List<string>> TerminalInfo(CancellationToken abortToken) {
			// Status and card circuits are two requests, each with its own id; a null reply leaves
			// empty fields in the lines.
			var status = (await _comm.GetStatus(++_requestId).ConfigureAwait(false))?.OverallStatus;
			var circuits = await _comm.GetCardCircuits(++_requestId).ConfigureAwait(false);
			var lines = new List<string> {
				$"Hardware: {status?.Identification?.Hardware}",
				$"Serial number: {status?.Identification?.SerialNumber}",
				$"Software: {status?.Identification?.Identification}",
				$"Configuration: {status?.ConfigurationName} {status?.ConfigurationVersion}",
				$"Status: {status?.TerminalStatus}"
			};
			lines.AddRange(circuits?.CardCircuitCollection?.Select(c => $"Card circuit: {c.DisplayName}") ?? Enumerable.Empty<string>());
			return lines;
		}

		public void WebCallback(string json) {
		}

		public void Dispose() {
		}
	}
}
