/*
 * Tests the Tlv plug-in end to end against a stub program, then tests its parts: card type
 * extraction, byte conversions, cancelling a frame search, and message serialization. The Device
 * fixture starts the stub once for the class; the stub connects to the plug-in, which each harness
 * loads with its listener on port 14200. The first end-to-end test runs a payment, refund,
 * reprint, totals and terminal info in one sequence, because later assertions refer to earlier
 * results; the others check a decline, cancellation and the closing of the line. The last test
 * round-trips messages through MessageProcessor and alters a body to see it rejected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Comm.Tlv;
using EFTServer.Comm.Tlv.Messages;
using EFTServer.Comm.Tlv.Messages.Groups;
using EFTServer.Terminal;
using Xunit;

namespace EFTServer.Tests
{
    /// <summary>
    /// The Tlv plug-in as the program loads it, with EFT over it, against stubs/tlv, which connects
    /// to the plug-in's listener (payments above 100.00 are declined).
    /// </summary>
    [Collection("program")]
    public class TlvTests : IClassFixture<TlvTests.Device>
    {
        public class Device : IDisposable
        {
            /// <summary>
            /// Port 0 tells StartStub not to wait, because this stub connects to the plug-in's
            /// listener on 14200 instead of listening itself.
            /// </summary>
            private readonly Process _process = ProgramHarness.StartStub("TlvDevice.exe", 0, "14200 100");

            /// <summary>
            /// The xUnit class fixture disposes this once, after every test in the class has run.
            /// </summary>
            public void Dispose() => _process.Kill();
        }

        /// <summary>
        /// Each test loads the plug-in by name with ListeningPort 14200, the port passed to the
        /// stub.
        /// </summary>
        private static Task<ProgramHarness> Start() => ProgramHarness.Start(ProgramHarness.Plugin("Tlv", ("ListeningPort", 14200)));

        [Fact]
        public async Task PaymentRefundReprintTotalsAndInfo()
        {
            using (var h = await Start())
            {
                var payment = await h.Eft.StartPayment(h.Display, h.Printer, false, 1234, "2000000017", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, payment.Result);
                Assert.Equal(CardType.CreditVISA, payment.CardType);
                // Receipt order is checked too: the customer receipt comes before the merchant
                // receipt.
                Assert.Equal(new[] { ReceiptType.CustomerReceipt, ReceiptType.MerchantReceipt }, payment.Receipts.Select(r => r.ReceiptType).ToArray());
                Assert.Contains("Amount: 12.34 EUR", h.ReceiptLines);
                // The receipt's reference line carries the payment's own receipt number.
                Assert.Contains("Ref: " + payment.ReceiptNumber, h.ReceiptLines);
                Assert.Contains("PAY 12.34 EUR / PRESENT CARD", h.JournalRows);

                var refund = await h.Eft.StartRefund(h.Display, h.Printer, false, 500, "2000000025", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, refund.Result);
                Assert.Contains(refund.Receipts, r => r.Lines.Any(l => l.Value == "REFUND"));

                // Reprint is expected to return the refund, the transaction just before it, so its
                // receipt carries the refund's reference.
                var reprint = await h.Eft.Reprint(h.Display, h.Printer, "2000000033", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, reprint.Result);
                Assert.Contains(reprint.Receipts, r => r.Lines.Any(l => l.Value == "Ref: " + refund.ReceiptNumber));

                var totals = await h.Eft.PrintSummaryReport(h.Display, h.Printer, "2000000041", null, DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, totals.Result);
                var lines = totals.Receipts.Single().Lines.Select(l => l.Value).ToList();
                // The totals list both jobs above in this exact order: one payment of 1234 cents
                // shown as 12.34 EUR and one refund of 500 cents shown as 5.00 EUR.
                Assert.Equal(new[] { "TOTALS", "Payments: 1", "Total: 12.34 EUR", "Refunds: 1", "Total: 5.00 EUR" }, lines);

                var info = await h.Eft.TerminalInfo(CancellationToken.None);
                Assert.Contains("Serial number: SN-0001", info);
                Assert.Contains("Version: TLV stand-in 1.2.3 (10203)", info);
                Assert.Contains("Uptime: 3600", info);
            }
        }

        [Fact]
        public async Task ADeclinedPaymentFailsWithTheTerminalsText()
        {
            using (var h = await Start())
            {
                // 20000 cents is 200.00, above the stub's 100.00 limit, so the device declines and
                // its text reaches the result message.
                var result = await h.Eft.StartPayment(h.Display, h.Printer, false, 20000, "2000000058", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Failed, result.Result);
                Assert.Contains("DECLINED: LIMIT EXCEEDED", result.Message);
            }
        }

        [Fact]
        public async Task ClosingTheLineAfterAByeIsAStateChange()
        {
            using (var h = await Start())
            {
                // One round trip first, so that a request has crossed the line before the handler
                // is set.
                await h.Eft.TerminalInfo(CancellationToken.None);
                var changed = new TaskCompletionSource<bool>();
                // TrySetResult ignores any state change after the first.
                h.Eft.OnStateChanged = _ => changed.TrySetResult(true);
                // Disposing the terminal says bye; the terminal answers and closes the line.
                h.Eft.Terminal.Dispose();
                // Fails unless a state change arrives within 5 seconds of the dispose.
                Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(5000)));
            }
        }

        [Fact]
        public async Task ACancelledPaymentIsAborted()
        {
            using (var h = await Start())
            {
                // A request has crossed the line before the payment is started and then cancelled.
                await h.Eft.TerminalInfo(CancellationToken.None);
                var payment = h.Eft.StartPayment(h.Display, h.Printer, false, 700, "2000000066", DateTime.Now, CancellationToken.None);
                // Cancel is looked for only in the middle position while the payment waits on the
                // device.
                await h.Click(ConfigRes.DlgCancel, EFTButtonPosition.Middle);
                var result = await payment;
                Assert.Equal(TransactionResultEnum.Aborted, result.Result);
                Assert.Contains("CANCELLED", h.JournalRows);
            }
        }

        [Fact]
        public void TheCardTypeIsTakenFromTheReceiptThatNamesIt()
        {
            // Local helper that builds one receipt, numbered 1, with a single line.
            EFTReceipt Receipt(ReceiptType type, string line) => new EFTReceipt("1", type, new[] { new PrintLine(line, false, false, false) }, true);
            // Only the customer receipt names VISA, and the merchant receipt holds just an amount;
            // the card type must still be found.
            Assert.Equal(CardType.CreditVISA, Terminal.Tlv.Tools.ExtractCardType(new[] { Receipt(ReceiptType.CustomerReceipt, "VISA"), Receipt(ReceiptType.MerchantReceipt, "TOTAL 12.34") }));
        }

        [Fact]
        public void WritesAndConversionsLeaveTheirInputAsItWas()
        {
            var data = new byte[] { 1, 2 };
            // Two bytes read big-endian: 1 * 256 + 2 = 258.
            Assert.Equal(258ul, Conversions.BytesToUInt64(data, 2));
            // A second call on the same array must give 258 again, which shows the first call left
            // the array unchanged.
            Assert.Equal(258ul, Conversions.BytesToUInt64(data, 2));
            // Writing 3 bytes from offset 2 of a 5-byte array must report 3 bytes written.
            Assert.Equal(3u, new System.IO.MemoryStream().WriteBytes(new byte[] { 9, 8, 7, 6, 5 }, 2, 3));
        }

        [Fact]
        public async Task ACancelledTokenEndsTheSearchForAFrame()
        {
            var creator = new ZenroNo.SocketLocalCreator();
            // Port 0 lets the listener take any free port, which is read back from LocalEndpoint
            // below.
            var listener = new ZenroNo.Wrapper.TcpListener(creator, ZenroNo.Wrapper.IPAddress.Parse("127.0.0.1"), 0);
            listener.Start();
            // The accept is started before the client connects, so it is already pending.
            var accept = listener.AcceptTcpClientAsync();
            using (var client = new ZenroNo.Wrapper.TcpClient(creator))
            using (var cancel = new CancellationTokenSource())
            {
                await client.ConnectAsync("127.0.0.1", ((ZenroNo.Wrapper.IPEndPoint) listener.LocalEndpoint).Port);
                using (var server = await accept)
                {
                    var noise = System.Text.Encoding.ASCII.GetBytes("no frame here");
                    client.GetStream().Write(noise, 0, noise.Length);
                    // ExtractMessage is given only bytes that contain no frame, so it keeps
                    // reading.
                    var search = MessageProcessor.ExtractMessage(server.GetStream(), cancel.Token);
                    await Task.Delay(300);
                    // After the cancel, one more byte is written so that a read waiting on the
                    // stream has data and the search can notice the cancelled token.
                    cancel.Cancel();
                    client.GetStream().Write(noise, 0, 1);
                    // Fails unless the search ends within 5 seconds of the cancel.
                    Assert.Same(search, await Task.WhenAny(search, Task.Delay(5000)));
                    // A cancelled search ends with an empty result instead of an exception.
                    Assert.Empty(await search);
                }
            }
            listener.Stop();
        }

        /// <summary>
        /// A message with every attribute kind goes through the frame and comes back with the
        /// values that went in; a changed body fails its MDC.
        /// </summary>
        [Fact]
        public void EveryAttributeKindComesBackAsItWentOut()
        {
            // SequenceNumber 513 is 0x0201, two unequal bytes, so it comes back as 513 only if the
            // byte order is kept.
            var header = new TlvHeader { ProtocolID = 1, MessageType = MessageType.LastTransactionStatusResponse, TerminalId = "T1", EcrId = "E1", SequenceNumber = 513 };
            var when = new DateTime(2026, 12, 14, 13, 45, 7);
            var frame = MessageProcessor.SerializeMessage(TlvMessage.Create(header, new LastTransactionStatusResponse
            {
                TransactionInformation = new TransactionInformation
                {
                    Amount = 1234, CurrencyCode = CurrencyCode.EUR, CurrencyExponent = 2, MerchantTransactionReference = "REF-1",
                    TransactionResult = Comm.Tlv.TransactionResult.Declined, TransactionDateTime = when
                },
                ResultCode = ResultCode.CtapCardInvalid
            }));
            // DeserializeMessage is given the frame without the first 12 bytes that
            // SerializeMessage's output includes.
            var status = (TlvMessage<LastTransactionStatusResponse>) MessageProcessor.DeserializeMessage(frame.Skip(12).ToArray());
            Assert.Equal((MessageType.LastTransactionStatusResponse, "T1", "E1", (ushort) 513),
                (status.Header.MessageType, status.Header.TerminalId, status.Header.EcrId, status.Header.SequenceNumber));
            var information = status.Body.TransactionInformation;
            Assert.Equal((1234u, CurrencyCode.EUR, (ushort) 2, "REF-1", Comm.Tlv.TransactionResult.Declined, when),
                (information.Amount, information.CurrencyCode, information.CurrencyExponent, information.MerchantTransactionReference,
                    information.TransactionResult, information.TransactionDateTime));
            Assert.Equal(ResultCode.CtapCardInvalid, status.Body.ResultCode);

            // Local helper that serializes a body under a minimal header and deserializes it in
            // the same way.
            ITlvMessage RoundTrip(MessageType type, ITlvBody body) => MessageProcessor.DeserializeMessage(MessageProcessor.SerializeMessage(
                TlvMessage.Create(new TlvHeader { MessageType = type, TerminalId = "T1", EcrId = "E1" }, body)).Skip(12).ToArray());

            // The flag values must combine, and the ticket list must keep its order and both
            // fields of each entry.
            var totals = (TlvMessage<TotalsResponse>) RoundTrip(MessageType.TotalsResponse, new TotalsResponse
            {
                TerminalState = TerminalState.Totals | TerminalState.Printer,
                TotalsType = TotalsType.ZTotals,
                TicketData = new List<TicketData> { new TicketData { TicketType = TicketType.Totals, TicketBody = "A" }, new TicketData { TicketType = TicketType.Merchant, TicketBody = "B" } }
            });
            Assert.Equal(TerminalState.Totals | TerminalState.Printer, totals.Body.TerminalState);
            Assert.Equal(TotalsType.ZTotals, totals.Body.TotalsType);
            Assert.Equal(new[] { "Totals A", "Merchant B" }, totals.Body.TicketData.Select(t => t.TicketType + " " + t.TicketBody));

            // 250 is above 127, so the key bytes must survive as unsigned values.
            var bytes = new byte[] { 1, 2, 3, 250 };
            Assert.Equal(bytes, ((TlvMessage<TmAuthenticateRequest>) RoundTrip(MessageType.TmAuthenticateRequest, new TmAuthenticateRequest { TmKey = bytes })).Body.TmKey);

            // ASCII decoding gives one char per byte, so the index of REF-1 in the string is also
            // its byte offset in the frame; its R becomes X.
            frame[System.Text.Encoding.ASCII.GetString(frame).IndexOf("REF-1")] = (byte) 'X';
            // Once the body has changed, deserialization must throw with the message invalid
            // message.
            Assert.Equal("invalid message", Assert.ThrowsAny<Exception>(() => MessageProcessor.DeserializeMessage(frame.Skip(12).ToArray())).Message);
        }
    }
}
