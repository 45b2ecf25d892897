using System;
using System.Diagnostics;
using System.Linq;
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
            private readonly Process _process = ProgramHarness.StartStub("Vx820Device.exe", 14100, "14100 14102 100");

            public void Dispose() => _process.Kill();
        }

        private static Task<ProgramHarness> Start() =>
            ProgramHarness.Start(ProgramHarness.Plugin("Vx820", ("Address", "127.0.0.1"), ("Port", 14100), ("ListeningPort", 14102)));

        [Fact]
        public async Task PaymentRefundReprintReportAndInfo()
        {
            using (var h = await Start())
            {
                var payment = await h.Eft.StartPayment(h.Display, h.Printer, false, 1250, "1000000011", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, payment.Result);
                Assert.Equal(CardType.CreditVISA, payment.CardType);
                Assert.Contains(payment.Receipts, r => r.ReceiptType == ReceiptType.CustomerReceipt && r.Lines.Any(l => l.Value == "Amount: 12.50 EUR"));
                Assert.Contains("Amount: 12.50 EUR", h.ReceiptLines);

                var refund = await h.Eft.StartRefund(h.Display, h.Printer, false, 500, "1000000029", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, refund.Result);
                Assert.Contains(refund.Receipts, r => r.Lines.Any(l => l.Value == "REFUND"));

                var reprint = await h.Eft.Reprint(h.Display, h.Printer, "1000000037", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, reprint.Result);
                Assert.Contains(reprint.Receipts, r => r.Lines.Any(l => l.Value == "REFUND"));

                await h.Eft.StartPayment(h.Display, h.Printer, false, 300, "1000000045", DateTime.Now, CancellationToken.None);
                var report = await h.Eft.PrintSummaryReport(h.Display, h.Printer, "1000000052", null, DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, report.Result);
                var lines = report.Receipts.Single().Lines.Select(l => l.Value).ToList();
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

        [Fact]
        public async Task ACancelledPaymentSendsAnAbortRequest()
        {
            using (var h = await Start())
            {
                var payment = h.Eft.StartPayment(h.Display, h.Printer, false, 700, "1000000078", DateTime.Now, CancellationToken.None);
                await h.Click(ConfigRes.DlgCancel, EFTButtonPosition.Middle);
                var result = await payment;
                Assert.Equal(TransactionResultEnum.Aborted, result.Result);
                Assert.Contains("CANCELLED", result.Message);
            }
        }
    }
}
