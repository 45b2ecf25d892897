// Stand-in for the EasyBPI library, the BPIHost program it starts and the payment terminal behind
// it on a serial port (none of them can be had here). Only the members EasyBPITerminal calls; the
// terminal's work is done in-process from the inputs: display texts and receipts carry the amount,
// a payment waits a moment for the card (Abort cancels it), payments above 1000.00 are declined,
// reconciliation prints the totals of the payments made since the last one, reprint repeats the
// last customer receipt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Terminal;
using ZenroNo;

namespace EFTServer.Comm.EasyBPI
{
    /// <summary>
    /// For SendPayment to approve, StartThirdPartyInterface must come first and then Connect,
    /// because Connect succeeds only while the interface is running and the serial port is above
    /// zero. SendPayment checks that connection only after its one-second wait. Approved amounts
    /// collect in _payments until SendReconciliation prints and clears them. The customer receipt
    /// of the last approval is kept for SendReprint. Display texts and receipts reach the caller
    /// only through the three events.
    /// </summary>
    public class EasyBPIResult
    {
        public bool Result { get; set; }
    }

    public class EasyBPILib
    {
        private const int LimitInCents = 100000;
        private readonly LogLineDelegate _onLogLine;
        private readonly int _serialPort;
        private readonly List<int> _payments = new List<int>();
        private IEnumerable<string> _lastReceipt;
        private volatile bool _aborted;
        private bool _connected;

        public event Action<string> OnDisplayText;
        public event Action<IEnumerable<string>> OnPrintCustomerReceipt;
        public event Action<IEnumerable<string>> OnPrintMerchantReceipt;

        public bool ThirdPartyInterfaceRunning { get; private set; }
        public CardType LastUsedCard { get; private set; } = CardType.Unknown;

        public EasyBPILib(LogLineDelegate onLogLine, string host, string directory, string ip, int port, int serialPort, bool logging, ISocketCreator socketCreator)
        {
            _onLogLine = onLogLine;
            _serialPort = serialPort;
            _onLogLine?.Invoke($"EasyBPI stand-in: {host} in {directory}, {ip}:{port}, COM{serialPort}");
        }

        public void CleanUpBpiLog() { }

        public void StartThirdPartyInterface() => ThirdPartyInterfaceRunning = true;

        public void StopThirdPartyInterface() => ThirdPartyInterfaceRunning = false;

        public bool Connect(CancellationToken token) => _connected = ThirdPartyInterfaceRunning && _serialPort > 0;

        public Task SendInit()
        {
            OnDisplayText?.Invoke($"TERMINAL READY (COM{_serialPort})");
            return Task.CompletedTask;
        }

        public void Logout() => _connected = false;

        public void Abort() => _aborted = true;

        public async Task<EasyBPIResult> SendPayment(int amountInCents)
        {
            var amount = (amountInCents / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " EUR";
            _aborted = false;
            OnDisplayText?.Invoke($"PAY {amount}\r\nPRESENT CARD");
            await Task.Delay(1000).ConfigureAwait(false);
            if (!_connected || _aborted || amountInCents > LimitInCents)
            {
                OnDisplayText?.Invoke(!_connected ? "NOT CONNECTED" : _aborted ? "CANCELLED" : "DECLINED: LIMIT EXCEEDED");
                return new EasyBPIResult();
            }
            LastUsedCard = CardType.Bancontact;
            _payments.Add(amountInCents);
            OnDisplayText?.Invoke("APPROVED");
            _lastReceipt = Receipt("CUSTOMER COPY", amount);
            OnPrintCustomerReceipt?.Invoke(_lastReceipt);
            OnPrintMerchantReceipt?.Invoke(Receipt("MERCHANT COPY", amount));
            return new EasyBPIResult { Result = true };
        }

        public Task<EasyBPIResult> SendReconciliation()
        {
            var total = 0;
            _payments.ForEach(p => total += p);
            OnPrintCustomerReceipt?.Invoke(new[]
            {
                "RECONCILIATION", DateTime.Now.ToString("dd/MM/yyyy HH:mm"), $"Payments: {_payments.Count}",
                "Total: " + (total / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " EUR"
            });
            _payments.Clear();
            return Task.FromResult(new EasyBPIResult { Result = _connected });
        }

        public Task<EasyBPIResult> SendReprint()
        {
            if (_lastReceipt != null)
                OnPrintCustomerReceipt?.Invoke(_lastReceipt);
            return Task.FromResult(new EasyBPIResult { Result = _lastReceipt != null });
        }

        private static IEnumerable<string> Receipt(string copy, string amount) =>
            new[] { copy, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), "Card: Bancontact", "Amount: " + amount, "APPROVED" };
    }
}
