// Stand-in for the vendor's CTEP SDK (CTEPDotNetLib) and the terminals behind it (neither can be
// had here). Only the members EFTServer.Comm.CTEP calls. The service listens on the given port and
// reports its start; a stand-in terminal then connects to it over loopback and is reported as
// connected. Sales and refunds answer, after the terminal's events, with tickets that hold the
// amount and merchant text they were given; amounts above 1000.00 are refused with a CTEPError
// (incident 4203); cancel ends the running sale with a CTEPError (incident 2628); the last result
// and the balance per card brand of the sales come from what the terminal has done.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CTEPDotNetLib.Transactions;
using CTEPDotNetLib.Transactions.Retail;

namespace CTEPDotNetLib
{
    public interface IServiceListener
    {
        void OnServiceStart();
        void OnServiceStop();
        void OnServiceError();
    }

    public interface IServiceNotificationsListener
    {
        void OnTerminalConnect(Terminal terminal);
        void OnTerminalDisconnect(Terminal terminal);
        void OnTerminalEvent(TerminalEvent terminalEvent);
    }

    public enum TerminalEvents
    {
        TerminalIdle, TerminalMaintenance, TerminalOutOfOrder, TerminalBusy, CardReaderIdle, CardReaderOutOfOrder, PINEntry,
        AdditionalDataEntry, InsertCard, SwipeCard, RemoveCard, AwaitingNextCard, SlaveCard, CardInserted, CardRemoved, BadReading,
        AmountConfirmation, ConfigurationChanged, TransactionStarted, CurrencySelection
    }

    public enum CTEPErrorCode { CTEP_ERROR_OK, CTEP_ERROR_REFUSED, CTEP_ERROR_CANCELLED, CTEP_ERROR_NO_TRANSACTION }

    public class CTEPError
    {
        private readonly CTEPErrorCode _code;
        private readonly string _incidentCode;
        private readonly Dictionary<string, string> _extra;

        public CTEPError(CTEPErrorCode code, string incidentCode, Dictionary<string, string> extra = null)
        {
            _code = code;
            _incidentCode = incidentCode;
            _extra = extra ?? new Dictionary<string, string>();
        }

        public CTEPErrorCode code() => _code;
        public string incidentCode() => _incidentCode;
        public Dictionary<string, string> extraInformationData() => _extra;
    }

    public class TerminalEvent
    {
        private readonly string _terminal;
        private readonly TerminalEvents _event;

        public TerminalEvent(string terminal, TerminalEvents terminalEvent)
        {
            _terminal = terminal;
            _event = terminalEvent;
        }

        public string terminalIdentifier() => _terminal;
        public bool isEvent(TerminalEvents terminalEvent) => _event == terminalEvent;
    }

    public class Service
    {
        private readonly int _port;
        private readonly IServiceListener _listener;
        private readonly IServiceNotificationsListener _notifications;
        private TcpListener _tcp;
        private Terminal _terminal;

        internal string CurrencyCode { get; private set; } = "EUR";

        public Service(int port, IServiceListener listener, IServiceNotificationsListener notifications)
        {
            _port = port;
            _listener = listener;
            _notifications = notifications;
        }

        public void setCurrencyCode(string currencyCode) => CurrencyCode = currencyCode;
        public void enableCertificationMode(string logDir, string logFile) { }
        public void disableCertificationMode() { }

        public void startService()
        {
            try
            {
                _tcp = new TcpListener(IPAddress.Loopback, _port);
                _tcp.Start();
            }
            catch (SocketException)
            {
                _listener.OnServiceError();
                return;
            }
            _listener.OnServiceStart();
            _tcp.AcceptTcpClientAsync().ContinueWith(accepted =>
            {
                if (accepted.Status != TaskStatus.RanToCompletion)
                    return;
                _terminal = new Terminal(this, accepted.Result);
                _notifications.OnTerminalConnect(_terminal);
            });
            // The stand-in terminal connects to the service.
            new TcpClient().ConnectAsync(IPAddress.Loopback, _port);
        }

        public void stopService()
        {
            if (_terminal != null)
                _notifications.OnTerminalDisconnect(_terminal);
            _tcp?.Stop();
            _listener.OnServiceStop();
        }

        internal void Raise(Terminal terminal, TerminalEvents terminalEvent)
        {
            if (terminal.NotificationsEnabled)
                _notifications.OnTerminalEvent(new TerminalEvent(terminal.identifier(), terminalEvent));
        }
    }

    public class Terminal
    {
        private readonly TcpClient _connection;
        internal readonly Service Service;
        internal readonly List<SaleResult> Sales = new List<SaleResult>();
        internal SaleResult LastResult;
        internal CancellationTokenSource Running;
        internal bool NotificationsEnabled;

        internal Terminal(Service service, TcpClient connection)
        {
            Service = service;
            _connection = connection;
        }

        public string identifier() => "CTEP-STUB-" + ((IPEndPoint) _connection.Client.RemoteEndPoint).Port;
        public void enableNotifications(bool enable) => NotificationsEnabled = enable;
        public string model() => "Stand-in";
        public string serialNumber() => "0000001";
        public string deviceType() => "Payment terminal";
        public string getConnectionDescription() => _connection.Client.RemoteEndPoint.ToString();
        public string softwareVersion() => "stubs/ctep";
        public void resetTransaction() => Running?.Cancel();
    }
}

namespace CTEPDotNetLib.Transactions
{
    public class RetailTransactionResult
    {
        internal CTEPError Error;
        internal DateTime? TimeStamp = DateTime.Now;

        public CTEPError error() => Error;
        public DateTime? timeStamp() => TimeStamp;
    }

    public class LastTransactionResult : RetailTransactionResult
    {
    }

    public static class LastTransactionStatusTransaction
    {
        public static void send(Terminal terminal, Action<LastTransactionResult> onResult) =>
            Task.Run(() => onResult(terminal.LastResult ?? new SaleResult { Error = new CTEPError(CTEPErrorCode.CTEP_ERROR_NO_TRANSACTION, "2808") }));
    }
}

namespace CTEPDotNetLib.Transactions.Balance
{
    public class FinancialCounterInfo
    {
        internal string Brand, BrandName, Terminal, Currency;
        internal int Count;
        internal double Total;

        public string accountedServicesDescription() => BrandName + " sales";
        public string currencyCode() => Currency;
        public string name() => BrandName;
        public int transactionsNumber() => Count;
        public double cumulativeTotalAmount() => Total;
        public string periodNumber() => "1";
        public string cardBrandIdentifier() => Brand;
        public string cardBrandName() => BrandName;
        public string terminalIdentifier() => Terminal;
        public DateTime? periodOpeningDate() => DateTime.Today;
        public DateTime? periodClosingDate() => null;
    }

    public class BalanceTerminalConsultationResult
    {
        internal CTEPError Error;
        internal List<FinancialCounterInfo> Counters = new List<FinancialCounterInfo>();

        public CTEPError error() => Error;
        public IEnumerable<FinancialCounterInfo> financialCounterInfo() => Counters;
    }

    public static class BalanceTerminalConsultationTransaction
    {
        public static void send(Terminal terminal, string acquirerId, Action<BalanceTerminalConsultationResult> onResult) => Task.Run(() =>
        {
            var result = new BalanceTerminalConsultationResult();
            if (acquirerId != "" && acquirerId != SaleResult.Acquirer)
                result.Error = new CTEPError(CTEPErrorCode.CTEP_ERROR_REFUSED, "2000");
            else
                result.Counters = terminal.Sales.Where(s => s.Action == SaleAction.CTEP_SALEACTION_SALE).GroupBy(s => s.cardBrandIdentifier())
                    .Select(g => new FinancialCounterInfo
                    {
                        Brand = g.Key, BrandName = g.First().cardBrandName(), Terminal = terminal.identifier(), Currency = terminal.Service.CurrencyCode,
                        Count = g.Count(), Total = g.Sum(s => s.Amount)
                    }).ToList();
            onResult(result);
        });
    }
}

namespace CTEPDotNetLib.Transactions.Retail
{
    public enum SaleAction { CTEP_SALEACTION_SALE, CTEP_SALEACTION_REFUND }

    public class SaleSystemActionIdentifier
    {
        private readonly long _value;

        public SaleSystemActionIdentifier(byte b3, byte b2, byte b1, byte b0) => _value = (b3 << 24) | (b2 << 16) | (b1 << 8) | b0;

        public long value() => _value;
    }

    public class SaleResult : LastTransactionResult
    {
        internal const string Acquirer = "STUBACQ";
        private static readonly string[][] Brands = { new[] { "2003", "MasterCard", "A0000000041010" }, new[] { "2002", "Visa", "A0000000031010" } };
        internal SaleAction Action;
        internal double Amount;
        internal string MerchantText, MerchantTicket = "", ClientTicket = "";
        internal SaleSystemActionIdentifier Identifier;
        internal string[] Brand = { "", "", "" };

        internal static SaleResult Approved(Terminal terminal, SaleAction action, double amount, string merchantText, SaleSystemActionIdentifier identifier)
        {
            var brand = Brands[terminal.Sales.Count % Brands.Length];
            var text = $"{amount.ToString("0.00", CultureInfo.InvariantCulture)} {terminal.Service.CurrencyCode}";
            string Ticket(string copy) => string.Join("\r\n", copy, action == SaleAction.CTEP_SALEACTION_SALE ? "SALE" : "REFUND",
                $"{brand[1]} ({brand[2]})", "Amount: " + text, "Reference: " + merchantText, DateTime.Now.ToString("dd/MM/yyyy HH:mm"), "APPROVED");
            return new SaleResult
            {
                Action = action, Amount = amount, MerchantText = merchantText, Identifier = identifier, Brand = brand,
                MerchantTicket = Ticket("MERCHANT COPY"), ClientTicket = Ticket("CARDHOLDER COPY")
            };
        }

        public string merchantTicket() => MerchantTicket;
        public string clientTicket() => ClientTicket;
        public bool signatureRequired() => false;
        public SaleSystemActionIdentifier saleSystemActionIdentifier() => Identifier;
        public string cardBrandIdentifier() => Brand[0];
        public string cardBrandName() => Brand[1];
        public string merchantText() => MerchantText;
        public string acquirerId() => Error == null ? Acquirer : null;
    }

    public class SaleTransaction
    {
        private const double Limit = 1000.0;
        private string _merchantText;
        private SaleSystemActionIdentifier _identifier;
        private Action<SaleResult> _onResult;

        public SaleTransaction setMerchantText(string merchantText) { _merchantText = merchantText; return this; }
        public SaleTransaction set(SaleSystemActionIdentifier identifier) { _identifier = identifier; return this; }
        public SaleTransaction set(Action<SaleResult> onResult) { _onResult = onResult; return this; }

        public void send(Terminal terminal, SaleAction action, double amount)
        {
            var running = terminal.Running = new CancellationTokenSource();
            Task.Run(async () =>
            {
                SaleResult result;
                try
                {
                    foreach (var e in new[] { TerminalEvents.TransactionStarted, TerminalEvents.InsertCard, TerminalEvents.CardInserted, TerminalEvents.PINEntry })
                    {
                        terminal.Service.Raise(terminal, e);
                        await Task.Delay(250, running.Token).ConfigureAwait(false);
                    }
                    if (amount > Limit)
                        result = Failed(CTEPErrorCode.CTEP_ERROR_REFUSED, "4203", "DECLINED");
                    else
                    {
                        result = SaleResult.Approved(terminal, action, amount, _merchantText, _identifier);
                        terminal.Sales.Add(result);
                    }
                }
                catch (OperationCanceledException)
                {
                    result = Failed(CTEPErrorCode.CTEP_ERROR_CANCELLED, "2628", "CANCELLED");
                }
                terminal.Service.Raise(terminal, TerminalEvents.TerminalIdle);
                terminal.LastResult = result;
                _onResult?.Invoke(result);
            });
        }

        private SaleResult Failed(CTEPErrorCode code, string incident, string text) => new SaleResult
        {
            MerchantText = _merchantText, Identifier = _identifier,
            Error = new CTEPError(code, incident, new Dictionary<string, string> { { "merchantText", text }, { "saleSystemActionIdentifier", _identifier.value().ToString("X") } })
        };
    }

    public class CancelRetailTransactionResult : RetailTransactionResult
    {
    }

    public static class CancelRetailTransaction
    {
        public static void send(Terminal terminal, Action<CancelRetailTransactionResult> onResult)
        {
            var running = terminal.Running;
            running?.Cancel();
            onResult(new CancelRetailTransactionResult { Error = running == null ? new CTEPError(CTEPErrorCode.CTEP_ERROR_NO_TRANSACTION, "2635") : null });
        }
    }
}
