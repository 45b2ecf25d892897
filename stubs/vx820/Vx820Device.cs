// Stand-in for a Vx820 payment terminal (no device here). "Vx820Device.exe [port] [listeningPort]
// [limit]" listens on port (default 4100) for EFTServer.Comm.Vx820's requests: a 4-byte big-endian length, then
// UTF-8 XML in the IXRetail namespace. For a payment, refund or reprint it first connects back to
// the caller's listeningPort (default 4102) with display and receipt DeviceRequests, one a
// connection, then answers the CardServiceResponse. Payments above limit (default 1000.00) are
// declined; an AbortRequest ends the payment waiting for a card; reconciliation answers the totals
// per card circuit of the payments it has made.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using EFTServer.Comm.Vx820.Commands;
using static EFTServer.Comm.Vx820.Commands.DeviceRequest;

namespace Vx820Device
{
    /// <summary>
    /// Each accepted connection runs on its own task, which reads one length-prefixed message,
    /// writes one reply and closes. The root element name, taken after the XML declaration, decides
    /// whether the text is deserialized as a CardServiceRequest or a ServiceRequest. Because
    /// connections run at the same time, an AbortRequest on a second connection can set _aborted
    /// while a payment sleeps for 1.5 seconds. Display and receipt output go back to the connecting
    /// address on _listeningPort, one DeviceRequest at a time, each waiting for its answer. The
    /// circuit cycles by the number of recorded payments: after two payments, 2 % 3 picks MAES.
    /// Refunds skip the limit and are not added to Totals. Lengths are four bytes, big-endian: 300
    /// bytes is written as 00 00 01 2C.
    /// </summary>
    internal static class Program
    {
        private const string Ns = "http://www.nrf-arts.org/IXRetail/namespace";
        private static int _listeningPort = 4102;
        private static decimal _limit = 1000m;
        private static volatile bool _aborted;
        private static List<string> _lastReceipt;
        private static readonly Dictionary<string, (int Count, decimal Amount)> Totals = new Dictionary<string, (int, decimal)>();
        private static readonly string[] Circuits = { "VISA", "ECMC", "MAES" };

        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 4100;
            if (args.Length > 1) _listeningPort = int.Parse(args[1]);
            if (args.Length > 2) _limit = decimal.Parse(args[2], CultureInfo.InvariantCulture);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Vx820 stand-in on 127.0.0.1:{port}, device requests to port {_listeningPort}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var xml = Read(stream);
                    var root = xml.Substring(xml.IndexOf('<', xml.IndexOf("?>") + 2) + 1).Split(' ', '>')[0];
                    Console.WriteLine("<- " + root);
                    var host = ((IPEndPoint) client.Client.RemoteEndPoint).Address;
                    object response = root == "CardServiceRequest"
                        ? CardService(Deserialize<CardServiceRequest>(xml), host)
                        : (object) Service(Deserialize<ServiceRequest>(xml));
                    Write(stream, response);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        private static CardServiceResponse CardService(CardServiceRequest request, IPAddress host)
        {
            var response = new CardServiceResponse { WorkstationID = request.WorkstationID, RequestID = request.RequestID, RequestType = request.RequestType, OverallResult = OverallResult.Success };
            if (request.RequestType == CardRequestType.AbortRequest)
            {
                _aborted = true;
                return response;
            }
            if (request.RequestType == CardRequestType.TicketReprint)
            {
                if (_lastReceipt == null)
                    response.OverallResult = OverallResult.Failure;
                else
                    Output(host, request, "Printer", _lastReceipt, "CustomerReceipt");
                return response;
            }
            if (request.RequestType != CardRequestType.CardPayment && request.RequestType != CardRequestType.PaymentRefund)
            {
                response.OverallResult = OverallResult.Failure;
                return response;
            }

            var amount = request.TotalAmount.Value;
            var text = $"{amount.ToString("0.00", CultureInfo.InvariantCulture)} {request.TotalAmount.Currency}";
            var refund = request.RequestType == CardRequestType.PaymentRefund;
            _aborted = false;
            Output(host, request, "CashierDisplay", new List<string> { refund ? "REFUND " + text : "PAY " + text, "PRESENT CARD" });
            Thread.Sleep(1500);
            var circuit = Circuits[Totals.Values.Sum(t => t.Count) % Circuits.Length];
            string result;
            if (_aborted)
            {
                response.OverallResult = OverallResult.Aborted;
                result = "CANCELLED";
            }
            else if (!refund && amount > _limit)
            {
                response.OverallResult = OverallResult.Failure;
                result = "DECLINED: LIMIT EXCEEDED";
            }
            else
                result = "APPROVED";
            Output(host, request, "CashierDisplay", new List<string> { result });
            if (response.OverallResult != OverallResult.Success)
                return response;

            if (!refund)
                Totals[circuit] = Totals.TryGetValue(circuit, out var t) ? (t.Count + 1, t.Amount + amount) : (1, amount);
            _lastReceipt = new List<string>
            {
                refund ? "REFUND" : "PAYMENT", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), "Card: " + circuit,
                "Reference: " + request.POSdata?.MerchantReference, "Amount: " + text, result
            };
            Output(host, request, "Printer", _lastReceipt, "CustomerReceipt");
            Output(host, request, "Printer", _lastReceipt, "MerchantReceipt");
            response.Tender = new CardServiceResponse.CardServiceResponseTender
            {
                TotalAmount = new CardServiceResponse.CardServiceResponseTender.TenderTotalAmount { Currency = request.TotalAmount.Currency.ToString(), Amount = amount },
                Authorisation = new CardServiceResponse.CardServiceResponseTender.TenderAuthorisation { CardCircuit = circuit, MaskedCardNumber = "************1234", TimeStamp = DateTime.Now.ToString("s") }
            };
            return response;
        }

        private static ServiceResponse Service(ServiceRequest request)
        {
            var response = new ServiceResponse { WorkstationID = request.WorkstationID, RequestID = request.RequestID, RequestType = request.RequestType, OverallResult = OverallResult.Success };
            switch (request.RequestType)
            {
                case ServiceRequestRequestType.Reconciliation:
                    response.Reconciliation = new ServiceResponse.ServiceResponseReconciliation
                    {
                        ShiftNumber = request.POSdata.ShiftNumber.ToString(),
                        Status = "Closed",
                        CircuitTotals = Totals.Select(t => new ServiceResponse.ServiceResponseReconciliation.CircuitTotal
                        {
                            CardCircuit = t.Key, NumberOfPayments = t.Value.Count,
                            TotalAmount = new ServiceResponse.ServiceResponseReconciliation.CircuitTotal.CircuitTotalTotalAmount { Value = t.Value.Amount, Currency = "EUR" }
                        }).ToList()
                    };
                    break;
                case ServiceRequestRequestType.GetStatus:
                    response.OverallStatus = new ServiceResponse.ServiceResponseOverallStatus
                    {
                        Identification = new ServiceResponse.ServiceResponseOverallStatus.ServiceResponseOverallStatusIdentification { Hardware = "Vx820 stand-in", SerialNumber = Environment.MachineName, Identification = "stubs/vx820" },
                        TerminalStatus = "Available"
                    };
                    break;
                case ServiceRequestRequestType.GetCardCircuits:
                    response.CardCircuitCollection = Circuits.Select(c => new ServiceResponse.ServiceResponseCardCircuit { DisplayName = c }).ToList();
                    break;
            }
            return response;
        }

        /// <summary>
        /// One DeviceRequest on a connection of its own to the caller's listening port.
        /// </summary>
        private static void Output(IPAddress host, CardServiceRequest request, string target, List<string> lines, string ticketType = null)
        {
            var output = new DeviceRequestOutput
            {
                OutDeviceTargetXml = target, TicketType = ticketType,
                TextLine = lines.Select(l => new DeviceRequestOutput.DeviceRequestOutputTextLine { Data = l }).ToList()
            };
            using (var client = new TcpClient())
            {
                client.Connect(host, _listeningPort);
                using (var stream = client.GetStream())
                {
                    Write(stream, new DeviceRequest { WorkstationID = request.WorkstationID, RequestID = request.RequestID, RequestType = "Output", Output = output });
                    Read(stream);
                }
            }
        }

        private static string Read(Stream stream)
        {
            var length = ReadExactly(stream, 4);
            return Encoding.UTF8.GetString(ReadExactly(stream, (length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new IOException("connection closed");
                read += n;
            }
            return buffer;
        }

        private static void Write(Stream stream, object message)
        {
            var text = new StringWriter();
            new XmlSerializer(message.GetType(), Ns).Serialize(text, message);
            var data = Encoding.UTF8.GetBytes(text.ToString());
            stream.Write(new[] { (byte) (data.Length >> 24), (byte) (data.Length >> 16), (byte) (data.Length >> 8), (byte) data.Length }, 0, 4);
            stream.Write(data, 0, data.Length);
        }

        private static T Deserialize<T>(string xml) => (T) new XmlSerializer(typeof(T), Ns).Deserialize(new StringReader(xml));
    }
}
