/*
 * Tests the Vx820 plug-in end to end against a stub program that listens on port 14100 and sends
 * its own requests to the plug-in's listening port, 14102. The Device fixture starts the stub once
 * for the class and waits until 14100 accepts connections, and every harness loads the plug-in
 * with both ports. Besides payment, refund, reprint, report and info, the tests send requests to
 * the plug-in's listener themselves, using the four-byte length framing of ToListeningPort. They
 * also check a decline and the abort of a cancelled payment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using EFTServer.Comm.Vx820;
using EFTServer.Comm.Vx820.Commands;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Terminal;
using Xunit;

namespace EFTServer.Tests
{
    /// <summary>
    /// The Vx820 plug-in as the program loads it, with EFT over it, against stubs/vx820 (payments
    /// above 100.00 are declined).
    /// </summary>
    [Collection("program")]
    public class Vx820Tests : IClassFixture<Vx820Tests.Device>
    {
        /// <summary>
        /// One device for the class; only successful payments change what it holds.
        /// </summary>
        public class Device : IDisposable
        {
            /// <summary>
            /// StartStub waits up to about 10 seconds for 14100 to accept a connection.
            /// </summary>
            private readonly Process _process = ProgramHarness.StartStub("Vx820Device.exe", 14100, "14100 14102 100");

            public void Dispose() => _process.Kill();
        }

        /// <summary>
        /// Address and Port lead to the stub, and ListeningPort 14102 is where the plug-in receives
        /// the device's own requests.
        /// </summary>
        private static Task<ProgramHarness> Start() =>
            ProgramHarness.Start(ProgramHarness.Plugin("Vx820", ("Address", "127.0.0.1"), ("Port", 14100), ("ListeningPort", 14102)));

        [Fact]
        public async Task PaymentRefundReprintReportAndInfo()
        {
            using (var h = await Start())
            {
                // The 1250 cents must appear as 12.50 EUR both on the customer receipt and on the
                // printer.
                var payment = await h.Eft.StartPayment(h.Display, h.Printer, false, 1250, "1000000011", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, payment.Result);
                Assert.Equal(CardType.CreditVISA, payment.CardType);
                Assert.Contains(payment.Receipts, r => r.ReceiptType == ReceiptType.CustomerReceipt && r.Lines.Any(l => l.Value == "Amount: 12.50 EUR"));
                Assert.Contains("Amount: 12.50 EUR", h.ReceiptLines);

                var refund = await h.Eft.StartRefund(h.Display, h.Printer, false, 500, "1000000029", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, refund.Result);
                Assert.Contains(refund.Receipts, r => r.Lines.Any(l => l.Value == "REFUND"));

                // The reprint returns the last transaction, which here is the refund.
                var reprint = await h.Eft.Reprint(h.Display, h.Printer, "1000000037", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, reprint.Result);
                Assert.Contains(reprint.Receipts, r => r.Lines.Any(l => l.Value == "REFUND"));

                // A second payment of 300 cents, left unchecked, gives the report a second card
                // line of 3.00 EUR.
                await h.Eft.StartPayment(h.Display, h.Printer, false, 300, "1000000045", DateTime.Now, CancellationToken.None);
                var report = await h.Eft.PrintSummaryReport(h.Display, h.Printer, "1000000052", null, DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, report.Result);
                var lines = report.Receipts.Single().Lines.Select(l => l.Value).ToList();
                // Each card line must start with the card name and count and end with its total;
                // the text between them is not checked.
                Assert.Contains(lines, l => l.StartsWith("VISA 1x") && l.EndsWith("12.50 EUR"));
                Assert.Contains(lines, l => l.StartsWith("MasterCard 1x") && l.EndsWith("3.00 EUR"));

                var info = await h.Eft.TerminalInfo(CancellationToken.None);
                Assert.Contains("Hardware: Vx820 stand-in", info);
                Assert.Contains("Card circuit: MAES", info);
            }
        }

        [Fact]
        public async Task ADeclinedPaymentFailsWithTheDevicesText()
        {
            using (var h = await Start())
            {
                var result = await h.Eft.StartPayment(h.Display, h.Printer, false, 20000, "1000000060", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Failed, result.Result);
                Assert.Contains("DECLINED: LIMIT EXCEEDED", result.Message);
            }
        }

        /// <summary>
        /// While the device waits for a card, an output that no handler takes is answered as failed,
        /// and a request that cannot be read ends the listening but frees its port for the next
        /// payment.
        /// </summary>
        [Fact]
        public async Task DeviceRequestsThatFailAreAnsweredAndFreeThePort()
        {
            using (var h = await Start())
            {
                var first = h.Eft.StartPayment(h.Display, h.Printer, false, 700, "1000000086", DateTime.Now, CancellationToken.None);
                // Polls every 50 ms, with no time limit, until the journal shows the PAY 7.00 EUR
                // row for the 700 cents, so the device is busy with the payment.
                while (!h.JournalRows.Any(r => r.StartsWith("PAY 7.00 EUR")))
                    await Task.Delay(50);

                // An EJournal output with an empty list of lines, which the plug-in must answer
                // with OverallResult Failure.
                var output = new DeviceRequest.DeviceRequestOutput { OutDeviceTargetXml = "EJournal", TextLine = new List<DeviceRequest.DeviceRequestOutput.DeviceRequestOutputTextLine>() };
                var text = new StringWriter();
                // The request uses workstation TEST, the same name as the harness's Host.
                new XmlSerializer(typeof(DeviceRequest)).Serialize(text, new DeviceRequest { WorkstationID = "TEST", RequestID = "1", RequestType = "Output", Output = output });
                var reply = (DeviceResponse) new XmlSerializer(typeof(DeviceResponse)).Deserialize(new StringReader(ToListeningPort(text.ToString())));
                Assert.Equal(OverallResult.Failure, reply.OverallResult);
                // A request that is not a DeviceRequest; any answer to it is ignored.
                ToListeningPort("<nonsense/>");

                // The first payment must end within 20 seconds after the listening has stopped.
                Assert.Same(first, await Task.WhenAny(first, Task.Delay(20000)));
                // A payment over the 100.00 limit must reach the device and come back declined,
                // which shows that the port was freed.
                var next = h.Eft.StartPayment(h.Display, h.Printer, false, 20000, "1000000094", DateTime.Now, CancellationToken.None);
                Assert.Same(next, await Task.WhenAny(next, Task.Delay(20000)));
                Assert.Contains("DECLINED: LIMIT EXCEEDED", (await next).Message);
            }
        }

        /// <summary>
        /// One message to the plug-in's listening port as the device sends it; the answer, if any.
        /// </summary>
        private static string ToListeningPort(string xml)
        {
            using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", 14102))
            using (var stream = client.GetStream())
            {
                var data = Encoding.UTF8.GetBytes(xml);
                // A four-byte big-endian length goes before the body; for example, a 300-byte
                // message sends 0, 0, 1, 44.
                stream.Write(new[] { (byte) (data.Length >> 24), (byte) (data.Length >> 16), (byte) (data.Length >> 8), (byte) data.Length }, 0, 4);
                stream.Write(data, 0, data.Length);
                byte[] Read(int count)
                {
                    var buffer = new byte[count];
                    // Loops until count bytes have arrived or a Read returns 0 because the stream
                    // closed; bytes never received stay 0.
                    for (int read = 0, n = 1; read < count && n > 0; read += n)
                        n = stream.Read(buffer, read, count - read);
                    return buffer;
                }
                var length = Read(4);
                // The length is rebuilt big-endian. If the plug-in closes without answering, the
                // four zero bytes give length 0 and an empty string.
                return Encoding.UTF8.GetString(Read((length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]));
            }
        }

        [Fact]
        public async Task ACancelledPaymentSendsAnAbortRequest()
        {
            using (var h = await Start())
            {
                var payment = h.Eft.StartPayment(h.Display, h.Printer, false, 700, "1000000078", DateTime.Now, CancellationToken.None);
                // Cancel is clicked in the middle position while the payment waits on the device.
                await h.Click(ConfigRes.DlgCancel, EFTButtonPosition.Middle);
                var result = await payment;
                Assert.Equal(TransactionResultEnum.Aborted, result.Result);
                Assert.Contains("CANCELLED", result.Message);
            }
        }
    }
}
