// Stand-in for the CyviVia ECR web service and the terminal behind it (neither can be had here).
// "EcrService.exe [port] [wakeUpPort] [ecrId ...]" answers BrivaLor's JSON messages over plain HTTP
// on http://127.0.0.1:port/ecr/<ecrId> (defaults 8088, 8089, ECR1) and accepts the wake-up
// connection on wakeUpPort. A transaction start is answered through polls: status updates (the
// poll waits a second), completion, then the card holder and merchant print commands holding the
// amount and order reference it was given; amounts above 1000.00 end as AMOUNT_EXCEEDED. Reprint
// prints the last card holder receipt again, financial statistics the totals of its
// transactions. An ECR id it is not paired with gets reject messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EFTServer.Comm.CyviVia;
using Newtonsoft.Json;

namespace EcrService
{
    /// <summary>
    /// Requests are handled one at a time and routed by the last URL segment: an unpaired id gets a
    /// reject, a POST body goes to Post, and any other method goes to Poll. All paired ids share
    /// one set of static state. _start holds the last transaction start, and _step moves from
    /// "update" to "complete" to "print" (or "reprint"). _printed counts print results, so the
    /// first print poll yields the card holder copy and the one after a single PrintResultMessage
    /// yields the merchant copy. A POST carrying no known message clears _step, so later polls time
    /// out. Null members are left out of the JSON, so each container carries only the message that
    /// was set.
    /// </summary>
    internal static class Program
    {
        private const int LimitInCents = 100000;
        private static readonly List<string> Paired = new List<string>();
        private static readonly List<(TransactionType Type, int Units)> Done = new List<(TransactionType, int)>();
        private static string _wakeUpPort;
        private static TransactionStartMessage _start;
        private static string _step = "";
        private static int _printed;
        private static List<string> _lastReceipt;

        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "8088";
            _wakeUpPort = args.Length > 1 ? args[1] : "8089";
            Paired.AddRange(args.Length > 2 ? args.Skip(2) : new[] { "ECR1" });
            var wakeUp = new TcpListener(IPAddress.Loopback, int.Parse(_wakeUpPort));
            wakeUp.Start();
            new Thread(() => { while (true) wakeUp.AcceptTcpClient().Close(); }) { IsBackground = true }.Start();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"ECR service stand-in on http://127.0.0.1:{port}/ecr/, wake-up port {_wakeUpPort}, paired: {string.Join(", ", Paired)}");
            while (true)
            {
                var context = listener.GetContext();
                var ecrId = context.Request.Url.Segments.Last();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                Console.WriteLine($"{context.Request.HttpMethod} {ecrId} {body}");
                EcrWsMessageContainer reply;
                lock (Done)
                    reply = !Paired.Contains(ecrId) ? new EcrWsMessageContainer { RejectMessage = new RejectMessage { EcrId = ecrId, Reason = "NOT_PAIRED" } }
                        : context.Request.HttpMethod == "POST" ? Post(ecrId, JsonConvert.DeserializeObject<EcrMessageContainer>(body))
                        : Poll(ecrId);
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                Console.WriteLine("  -> " + Encoding.UTF8.GetString(data));
                try
                {
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (Exception e) when (e is IOException || e is HttpListenerException)
                {
                    Console.WriteLine("  (caller gone: " + e.Message + ")");
                }
            }
        }

        private static EcrWsMessageContainer Post(string ecrId, EcrMessageContainer message)
        {
            if (message.ConnectRequestMessage != null)
                return new EcrWsMessageContainer { ConnectCompleteMessage = new ConnectCompleteMessage { EcrId = ecrId, ConnectResultCode = ConnectResultCode.Ready, TerminalWakeUpIpAddress = "127.0.0.1", TerminalWakeupIpPort = _wakeUpPort } };
            if (message.TransactionStartMessage != null)
            {
                _start = message.TransactionStartMessage;
                _step = "update";
                _printed = 0;
                return Update(ecrId, TransactionStatus.Initial);
            }
            if (message.PrintRequestMessage != null)
            {
                _step = "reprint";
                _printed = 1;
                return _lastReceipt == null ? PrintComplete(ecrId, "sendDisconnectMessage") : Print(ecrId, new[] { "DUPLICATE" }.Concat(_lastReceipt).ToList());
            }
            if (message.PrintFinancialStatisticsRequestMessage != null)
            {
                var lines = new List<string> { "FINANCIAL STATISTICS", DateTime.Now.ToString("dd/MM/yyyy HH:mm") };
                foreach (var type in Done.GroupBy(d => d.Type))
                    lines.Add($"{type.Key}: {type.Count()} x {Money(type.Sum(d => d.Units))}");
                return new EcrWsMessageContainer { PrintFinancialStatisticsCommandMessage = new PrintFinancialStatisticsCommandMessage { EcrId = ecrId, FormattedReceipt = new FormattedReceipt { Lines = lines } } };
            }
            if (message.PrintResultMessage != null)
                return PrintComplete(ecrId, ++_printed < 2 && _step == "print" ? "waitForPrintCommandMessage" : "sendDisconnectMessage");
            _step = "";
            return new EcrWsMessageContainer();
        }

        private static EcrWsMessageContainer Poll(string ecrId)
        {
            switch (_step)
            {
                case "update":
                    Thread.Sleep(1000);
                    _step = "complete";
                    return Update(ecrId, TransactionStatus.PaymentApplicationSelected);
                case "complete":
                    var ok = _start.Amount.Units <= LimitInCents;
                    _step = ok ? "print" : "";
                    if (ok)
                        Done.Add((_start.Type, _start.Amount.Units));
                    return new EcrWsMessageContainer { TransactionCompleteMessage = new TransactionCompleteMessage { EcrId = ecrId, ResultCode = ok ? TransactionStatus.Success : TransactionStatus.AmountExceeded, NextAction = ok ? "waitForPrintCommandMessage" : "sendDisconnectMessage" } };
                case "print":
                    var lines = new List<string> { _printed == 0 ? "CARDHOLDER COPY" : "MERCHANT COPY", _start.Type.ToString().ToUpper(), "MASTERCARD", $"Amount: {Money(_start.Amount.Units)}", "Order: " + _start.OrderRef, "APPROVED" };
                    if (_printed == 0)
                        _lastReceipt = lines.Skip(1).ToList();
                    return Print(ecrId, lines);
                default:
                    return new EcrWsMessageContainer { TimeoutMessage = new TimeoutMessage { EcrId = ecrId, Reason = "NO_MESSAGE" } };
            }
        }

        private static EcrWsMessageContainer Update(string ecrId, TransactionStatus status) =>
            new EcrWsMessageContainer { TransactionUpdateMessage = new TransactionUpdateMessage { EcrId = ecrId, Status = status } };

        private static EcrWsMessageContainer PrintComplete(string ecrId, string nextAction) =>
            new EcrWsMessageContainer { PrintCompleteMessage = new PrintCompleteMessage { EcrId = ecrId, Result = "SUCCESS", NextAction = nextAction } };

        private static EcrWsMessageContainer Print(string ecrId, List<string> lines) => new EcrWsMessageContainer
        {
            PrintCommandMessage = new PrintCommandMessage
            {
                EcrId = ecrId, FormattedReceipt = new FormattedReceipt { Lines = lines }, OrderRef = _start?.OrderRef, AidCard = "A0000000041010",
                AppPreferredName = "MASTERCARD", Amount1 = new Amount { Units = _start?.Amount.Units ?? 0, CurrencyCode = _start?.Amount.CurrencyCode },
                TransactionStatus = TransactionStatus.Success, TransactionSucceeded = true
            }
        };

        private static string Money(int units) => (units / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + (_start?.Amount.CurrencyCode ?? "EUR");
    }
}
