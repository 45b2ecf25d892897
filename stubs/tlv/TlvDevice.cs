// Stand-in for a TLV payment terminal (no device here). "TlvDevice.exe [port] [limit]" connects to
// EFTServer's listener on this machine (default port 4200) and speaks EFTServer.Comm.Tlv's
// frames and TLV encoding through that library's serializer. It says hello and answers each request from what it
// holds: a transaction shows "PAY (or REFUND) x.xx EUR / PRESENT CARD", waits a second for a
// cancel and is approved with card holder, merchant and journal tickets, unless its amount is
// above limit (default 1000.00), which is declined; the last tickets, the last transaction's
// status, the totals of the payments and refunds it made, and its version. After a bye, or when
// the line drops, it connects again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Comm.Tlv;
using EFTServer.Comm.Tlv.Messages;
using EFTServer.Comm.Tlv.Messages.Groups;
using ZenroNo;
using ZenroNo.Wrapper;

namespace TlvDevice
{
    /// <summary>
    /// Main runs Serve again half a second after it returns or fails. Serve reads frames until it
    /// gets an empty one and dispatches on the runtime type of the message's Body property. A
    /// TransactionRequest starts Transaction without awaiting it, so the loop can still read a
    /// CancelRequest and set _cancelled, which Transaction checks after its one-second delay. A
    /// cancel that arrives after the task has finished gets CancelFailed. Each reply echoes the
    /// request's EcrId and sequence number and takes the response type derived from the request's
    /// message type. SendLock stops frames written by the loop and by the transaction task from
    /// interleaving. Totals counts approved transactions only.
    /// </summary>
    internal static class Program
    {
        private const string TerminalId = "TLV00001";
        private static readonly object SendLock = new object();
        private static uint _limit = 100000;
        private static TcpClient _client;
        private static volatile bool _cancelled;
        private static Task _transaction = Task.CompletedTask;
        private static List<TicketData> _lastTickets;
        private static TransactionInformation _lastTransaction;
        private static readonly Dictionary<string, (int Count, uint Amount)> Totals = new Dictionary<string, (int, uint)>
            { ["PAYMENT"] = (0, 0), ["REFUND"] = (0, 0) };

        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 4200;
            if (args.Length > 1) _limit = (uint) (decimal.Parse(args[1], CultureInfo.InvariantCulture) * 100);
            while (true)
            {
                try
                {
                    Serve(port).Wait();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.GetBaseException().Message);
                }
                Thread.Sleep(500);
            }
        }

        private static async Task Serve(int port)
        {
            _client = new TcpClient(new SocketLocalCreator());
            await _client.ConnectAsync("127.0.0.1", port);
            var stream = _client.GetStream();
            Console.WriteLine("Connected to port " + port);
            Send(MessageType.HelloRequest, "", 0, new HelloRequest
                { LogicalId = "TLV-1", SerialNumber = "SN-0001", ConnectionParameters = new ConnectionParameters() });
            while (true)
            {
                var data = await MessageProcessor.ExtractMessage(stream, CancellationToken.None);
                if (data.Length == 0)
                    return;
                var message = MessageProcessor.DeserializeMessage(data);
                var header = message.Header;
                Console.WriteLine("Received " + message);
                switch (message.GetType().GetProperty("Body").GetValue(message))
                {
                    case TransactionRequest request:
                        _cancelled = false;
                        _transaction = Transaction(header, request);
                        break;
                    case CancelRequest _:
                        _cancelled = true;
                        Reply(header, new CancelResponse { ResultCode = _transaction.IsCompleted ? ResultCode.CancelFailed : ResultCode.ResultOK });
                        break;
                    case LastTransactionTicketRequest _:
                        Reply(header, new LastTransactionTicketResponse
                            { TicketData = _lastTickets, ResultCode = _lastTickets == null ? ResultCode.NotAvailable : ResultCode.ResultOK });
                        break;
                    case LastTransactionStatusRequest _:
                        Reply(header, new LastTransactionStatusResponse
                            { TransactionInformation = _lastTransaction, ResultCode = _lastTransaction == null ? ResultCode.NotAvailable : ResultCode.ResultOK });
                        break;
                    case TotalsRequest request:
                        Reply(header, new TotalsResponse
                        {
                            TotalsType = request.TotalsType,
                            TicketData = new List<TicketData> { Ticket(TicketType.Totals, "TOTALS",
                                $"Payments: {Totals["PAYMENT"].Count}", $"Total: {Amount(Totals["PAYMENT"].Amount)}",
                                $"Refunds: {Totals["REFUND"].Count}", $"Total: {Amount(Totals["REFUND"].Amount)}") },
                            ResultCode = ResultCode.ResultOK
                        });
                        break;
                    case VersionInformationRequest request:
                        Reply(header, new VersionInformationResponse
                        {
                            ApplicationId = request.ApplicationId,
                            TerminalLogicalId = "TLV-1",
                            TerminalSerialNumber = "SN-0001",
                            VersionNumber = 10203,
                            VersionString = "TLV stand-in 1.2.3",
                            ExtraInformation = new List<ExtraInformation>
                                { new ExtraInformation { Name = "Uptime", Value = "3600", Unit = new byte[] { (byte) UnitPrefix.None, (byte) Unit.Seconds } } },
                            ResultCode = ResultCode.ResultOK
                        });
                        break;
                    case ByeRequest _:
                        Reply(header, new ByeResponse());
                        _client.Close();
                        return;
                }
            }
        }

        private static async Task Transaction(TlvHeader header, TransactionRequest request)
        {
            var data = request.TransactionData;
            var kind = data.TransactionType == TransactionType.Refund ? "REFUND" : "PAYMENT";
            Report(header, TransactionStage.WaitingForCard, $"{(kind == "REFUND" ? "REFUND" : "PAY")} {Amount(data.Amount)} / PRESENT CARD");
            await Task.Delay(1000);
            var response = new TransactionResponse { TransactionID = request.TransactionID, ResultCode = ResultCode.ResultOK };
            if (_cancelled)
            {
                Report(header, TransactionStage.Finished, "CANCELLED");
                response.TransactionResult = TransactionResult.Stopped;
                response.ResultCode = ResultCode.CtapMerchantAborted;
            }
            else if (data.Amount > _limit)
            {
                Report(header, TransactionStage.Finished, "DECLINED: LIMIT EXCEEDED");
                response.TransactionResult = TransactionResult.Declined;
                response.ResultCode = ResultCode.Rejected;
            }
            else
            {
                Report(header, TransactionStage.Finished, "APPROVED");
                var lines = new[] { "VISA", "(A0000000031010)", kind, $"Amount: {Amount(data.Amount)}", $"Ref: {data.MerchantTransactionReference}", "APPROVED" };
                response.CardBrandIdentifier = CardBrandIdentifier.Visa;
                response.TicketData = _lastTickets = new List<TicketData>
                    { Ticket(TicketType.CardHolder, lines), Ticket(TicketType.Merchant, lines), Ticket(TicketType.Journal, lines) };
                Totals[kind] = (Totals[kind].Count + 1, Totals[kind].Amount + data.Amount);
            }

            _lastTransaction = new TransactionInformation
            {
                Amount = data.Amount, CurrencyCode = data.CurrencyCode ?? CurrencyCode.EUR, CurrencyExponent = data.CurrencyExponent ?? 2,
                MerchantTransactionReference = data.MerchantTransactionReference, TransactionResult = response.TransactionResult, TransactionDateTime = DateTime.Now
            };
            Reply(header, response);
        }

        private static string Amount(uint cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " EUR";

        private static TicketData Ticket(TicketType type, params string[] lines) =>
            new TicketData { TicketType = type, TicketBody = string.Join("\n", lines) };

        private static void Report(TlvHeader request, TransactionStage stage, string text) =>
            Send(MessageType.InformationReport, request.EcrId, request.SequenceNumber, new InformationReport { TransactionStage = stage, StageMessage = text });

        private static void Reply(TlvHeader request, ITlvBody body) =>
            Send(Tools.GetMessageResponseType(request.MessageType), request.EcrId, request.SequenceNumber, body);

        private static void Send(MessageType type, string ecrId, ushort sequenceNumber, ITlvBody body)
        {
            var header = new TlvHeader { ProtocolID = 1, MessageType = type, TerminalId = TerminalId, EcrId = ecrId, SequenceNumber = sequenceNumber };
            var data = MessageProcessor.SerializeMessage(TlvMessage.Create(header, body));
            lock (SendLock)
                _client.GetStream().Write(data, 0, data.Length);
        }
    }
}
