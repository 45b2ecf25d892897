// Stand-in for the Adyen terminal and its library EFTServer.Comm.Adyen (neither can be had here).
// Only the members AdyenTerminal and its Tools call. The device's work is done in-process from the
// inputs: registering the app and the device at an address, a transaction that, once the terminal
// has subscribed to its completion, raises progress, receipts (card holder and merchant, with the
// amount and reference it was given) and completion; cancel ends it as DELETED; the transaction
// store report lists the device's transactions, newest first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace cp_comm
{
    // Imported by AdyenTerminal and never used; a namespace exists for its importers only
    // through a type.
    internal static class Namespace { }
}

namespace EFTServer.Comm.Adyen
{
    public enum LoggingFlag { None, Everything }

    public enum TransactionOptions { NONE }

    public enum TransactionTypeEnum { PAYMENT, REFUND }

    public enum TenderState
    {
        UNDEFINED, INITIAL, TENDER_CREATED, ACKNOWLEDGED, CARD_INSERTED, CARD_SWIPED, WAIT_FOR_APP_SELECTION, APPLICATION_SELECTED,
        WAIT_FOR_PIN, PIN_DIGIT_ENTERED, PIN_ENTERED, PROCESSING_TENDER, APPROVED, DECLINED, CANCELLED, ERROR, PRINT_RECEIPT,
        RECEIPT_PRINTED, ASK_SIGNATURE, CHECK_SIGNATURE, SIGNATURE_CHECKED, PROVIDER_DONE, DELETED
    }

    public class TransactionParams
    {
        public string MerchantAccount, Currency, MerchantReference, OrderReference;
        public int Amount;
        public TransactionTypeEnum Type;

        public TransactionParams(string merchantAccount, int amount, string currency, TransactionOptions options, TransactionTypeEnum type,
            string merchantReference, string orderReference, string shopperReference = null, string shopperEmail = null, string additionalData = null, string tenderOptions = "")
        {
            MerchantAccount = merchantAccount;
            Amount = amount;
            Currency = currency;
            Type = type;
            MerchantReference = merchantReference;
            OrderReference = orderReference;
        }
    }

    public class AdyenPosLibrary
    {
        private readonly List<AdyenPosDevice> _devices = new List<AdyenPosDevice>();
        private string _merchant;

        public event Action<AdyenPosDevice, string> OnDeviceStateChanged;
        public event Action<string, Exception> OnLogMessage;

        public void InitLibrary(string posName, bool testMode, bool testEndpoint, LoggingFlag logging) { }

        public Task<AdyenPosApp> RegisterApp(string merchant, string username, string password, string appName)
        {
            _merchant = merchant;
            OnLogMessage?.Invoke($"App {appName} registered for {merchant} as {username}", null);
            return Task.FromResult(new AdyenPosApp(merchant));
        }

        public Task<AdyenPosDevice> RegisterDevice(string address, string name) => RegisterDeviceWithStore(address, name, null);

        public Task<AdyenPosDevice> RegisterDeviceWithStore(string address, string name, string store)
        {
            if (_merchant == null)
                throw new InvalidOperationException("No app registered");
            var device = new AdyenPosDevice(address, name, store);
            _devices.Add(device);
            OnDeviceStateChanged?.Invoke(device, "READY");
            return Task.FromResult(device);
        }

        public void ExitLibrary() => _devices.Clear();
    }

    public class AdyenPosApp
    {
        private readonly string _merchant;

        public AdyenPosApp(string merchant) => _merchant = merchant;

        public IEnumerable<string> GetCurrencies() => new[] { "EUR" };

        public Dictionary<string, string> GetPaymentMethods() => new Dictionary<string, string> { { "mc", "MasterCard" }, { "visa", "Visa" } };

        public IEnumerable<string> GetMerchants() => new[] { _merchant };

        public bool GetRegisteredForOfflineUsage() => false;
    }

    public class TerminalInfo
    {
        public string Snr, Api, Brand, Hw, Id, OS, Type;
    }

    public class AdyenPosDevice
    {
        private readonly List<AdyenPosTransaction> _store = new List<AdyenPosTransaction>();

        public TerminalInfo TerminalInfo { get; }

        public event Action<AdyenPosReceipts> OnPrintReceipt;

        public AdyenPosDevice(string address, string name, string store)
        {
            TerminalInfo = new TerminalInfo { Snr = "SN-" + address, Api = "stand-in", Brand = "Adyen stand-in", Hw = "stubs/adyen", Id = name + (store == null ? "" : "@" + store), OS = Environment.OSVersion.Platform.ToString(), Type = "e285" };
        }

        public Task<AdyenPosTransaction> CreateTransaction(TransactionParams parameters)
        {
            if (parameters.Amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(parameters.Amount));
            var transaction = new AdyenPosTransaction(parameters, "T" + (_store.Count + 1).ToString("D6"));
            lock (_store)
                _store.Insert(0, transaction);
            return Task.FromResult(transaction);
        }

        public Task<Report> GetTxStoreReport() => Task.FromResult(new Report(_store.ToList()));

        public Task<Report> GetTxStoreReport(string tenderReference) => Task.FromResult(new Report(_store.Where(t => t.TenderReference == tenderReference).ToList()));
    }

    /// <summary>
    /// The transaction store: its own values are those of the newest transaction it holds.
    /// </summary>
    public class Report
    {
        private readonly List<AdyenPosTransaction> _transactions;

        public Report(List<AdyenPosTransaction> transactions) => _transactions = transactions;

        private AdyenPosTransaction First => _transactions.FirstOrDefault();

        public int GetReportCount() => _transactions.Count;

        public Report GetReport(int index) => new Report(new List<AdyenPosTransaction> { _transactions[index - 1] });

        public string GetTenderReference() => First?.TenderReference;

        public string GetMerchantReference() => First?.Parameters.MerchantReference;

        public string GetState() => (First?.State ?? TenderState.UNDEFINED).ToString();

        public int GetAmount(ref object currency)
        {
            currency = First?.Parameters.Currency ?? currency;
            return First?.Parameters.Amount ?? 0;
        }

        public int GetReceiptCount() => First?.Receipts == null ? 0 : 1;

        public AdyenPosReceipts GetReceipt(int index) => First.Receipts;
    }

    public class TransactionProgress
    {
        public TenderState TenderState { get; set; }
        public Dictionary<string, string> Payload { get; set; } = new Dictionary<string, string>();
    }

    public class AdyenPosTransaction
    {
        public enum ConfirmSignatureEnum { REJECT, REPEAT, ACCEPT }

        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly SemaphoreSlim _printed = new SemaphoreSlim(0);
        private Action<TransactionProgress> _completed;

        internal TransactionParams Parameters { get; }
        internal string TenderReference { get; }
        internal TenderState State { get; private set; } = TenderState.INITIAL;
        internal AdyenPosReceipts Receipts { get; private set; }

        public event Action<AdyenPosReceipts> OnPrintReceipt;
        public event Action<TransactionProgress> OnProgress;
        public event Action<TransactionProgress> OnCheckSignature;

        /// <summary>
        /// The terminal subscribes to completion last: the transaction then runs.
        /// </summary>
        public event Action<TransactionProgress> OnCompleted
        {
            add { _completed += value; Task.Run(Run); }
            remove { _completed -= value; }
        }

        internal AdyenPosTransaction(TransactionParams parameters, string tenderReference)
        {
            Parameters = parameters;
            TenderReference = tenderReference;
        }

        public void CancelTransaction() => _cancel.Cancel();

        public void ConfirmPrintReceipt(bool printed) => _printed.Release();

        public void ConfirmSignature(ConfirmSignatureEnum result) { }

        private async Task Run()
        {
            var payload = new Dictionary<string, string>();
            try
            {
                foreach (var state in new[] { TenderState.TENDER_CREATED, TenderState.CARD_INSERTED, TenderState.WAIT_FOR_PIN, TenderState.PIN_ENTERED, TenderState.PROCESSING_TENDER })
                {
                    Progress(OnProgress, state, payload);
                    await Task.Delay(300, _cancel.Token).ConfigureAwait(false);
                }
                payload["AID"] = "A0000000041010";
                payload["cardType"] = "mc";
                Progress(OnProgress, TenderState.APPROVED, payload);
                Receipts = new AdyenPosReceipts(Parameters, TenderReference);
                Progress(OnProgress, TenderState.PRINT_RECEIPT, payload);
                OnPrintReceipt?.Invoke(Receipts);
                await _printed.WaitAsync(5000).ConfigureAwait(false);
                Progress(_completed, TenderState.PROVIDER_DONE, payload);
            }
            catch (OperationCanceledException)
            {
                Progress(_completed, TenderState.DELETED, payload);
            }
        }

        private void Progress(Action<TransactionProgress> handler, TenderState state, Dictionary<string, string> payload)
        {
            State = state;
            handler?.Invoke(new TransactionProgress { TenderState = state, Payload = new Dictionary<string, string>(payload) });
        }
    }

    public class AdyenPosReceipt
    {
        public IEnumerable<string> ReceiptHeader { get; set; }
        public IEnumerable<string> ReceiptContent { get; set; }
        public IEnumerable<string> ReceiptFooter { get; set; }
    }

    public class AdyenPosReceipts
    {
        private readonly AdyenPosReceipt _cardHolder;
        private readonly AdyenPosReceipt _merchant;

        public AdyenPosReceipts(TransactionParams parameters, string tenderReference)
        {
            var content = new[]
            {
                parameters.Type.ToString(), "MasterCard ************1234",
                $"Amount: {(parameters.Amount / 100m).ToString("0.00", CultureInfo.InvariantCulture)} {parameters.Currency}",
                "Reference: " + parameters.MerchantReference, "Tender: " + tenderReference, "APPROVED"
            };
            _cardHolder = new AdyenPosReceipt { ReceiptHeader = new[] { parameters.MerchantAccount, "CARDHOLDER COPY" }, ReceiptContent = content, ReceiptFooter = new[] { "Thank you" } };
            _merchant = new AdyenPosReceipt { ReceiptHeader = new[] { parameters.MerchantAccount, "MERCHANT COPY" }, ReceiptContent = content, ReceiptFooter = new string[0] };
        }

        public AdyenPosReceipt GetCardHolderReceipt() => _cardHolder;

        public AdyenPosReceipt GetMerchantReceipt() => _merchant;
    }
}
