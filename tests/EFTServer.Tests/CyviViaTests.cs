/*
 * Drives BrivaLor against the EcrService stub, which the class fixture starts once on port 18088
 * and kills at the end. Connect builds BrivaLor with an empty X509Certificate, and its calls
 * return their results synchronously. The last test shows that the real CyviViaTerminal.Init fails
 * without the client certificate. Through ProgramHarness, that failure ends up as a journal row
 * instead of a connected terminal.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using EFTServer.Comm.CyviVia;
using EFTServer.Terminal;
using Xunit;

namespace EFTServer.Tests
{
    /// <summary>
    /// BrivaLor, built as CyviViaTerminal.Init builds it but behind the certificate gate, against
    /// stubs/cyvivia (ECR1 paired, amounts above 1000.00 exceeded); and the gate itself.
    /// </summary>
    [Collection("program")]
    public class CyviViaTests : IClassFixture<CyviViaTests.Service>
    {
        public class Service : IDisposable
        {
            /// <summary>
            /// The stub gets its two ports and the paired ECR id as arguments.
            /// </summary>
            private readonly Process _process = ProgramHarness.StartStub("EcrService.exe", 18088, "18088 18089 ECR1");

            public void Dispose() => _process.Kill();
        }

        /// <summary>
        /// The certificate object is created without any data.
        /// </summary>
        private static BrivaLor Connect(string ecrId = "ECR1") =>
            new BrivaLor(new ZenroNo.SocketLocalCreator(), "http://127.0.0.1:18088/ecr/", ecrId, CurrencyEnum.EUR.ToString(), new X509Certificate(), null);

        [Fact]
        public void PaymentRefundReprintAndStatistics()
        {
            var brivaLor = Connect();
            // StartTransaction blocks until the stub answers. 1250 cents is printed as "12.50
            // EUR".
            var payment = brivaLor.StartTransaction(TransactionType.Purchase, 1250, "ORD-1");
            Assert.Equal(TransactionStatus.Success, payment.Result);
            Assert.Equal(1250, payment.AmountInCents);
            // The customer receipt comes first and the merchant receipt second.
            Assert.Equal(new[] { false, true }, payment.Receipts.Select(r => r.IsMerchantReceipt).ToArray());
            Assert.Contains(payment.Receipts[0].Lines, l => l.Trim() == "Order: ORD-1");
            Assert.Contains(payment.Receipts[0].Lines, l => l.Trim() == "Amount: 12.50 EUR");
            Assert.True(brivaLor.Connected);

            var refund = brivaLor.StartTransaction(TransactionType.Refund, 500, "ORD-2");
            Assert.Equal(TransactionStatus.Success, refund.Result);

            // Reprint returns a single receipt for the latest transaction, here the refund, marked
            // DUPLICATE.
            var reprint = brivaLor.Reprint();
            Assert.Contains(reprint.Receipts.Single().Lines, l => l.Trim() == "Order: ORD-2");
            Assert.Contains(reprint.Receipts.Single().Lines, l => l.Trim() == "DUPLICATE");

            // The statistics list one purchase of 12.50 and one refund of 5.00, the two
            // transactions above.
            var statistics = brivaLor.PrintFinancialStatistics();
            Assert.Equal(TransactionStatus.Success, statistics.Result);
            Assert.Contains("Purchase: 1 x 12.50 EUR", statistics.Receipts.Single().Lines);
            Assert.Contains("Refund: 1 x 5.00 EUR", statistics.Receipts.Single().Lines);
        }

        [Fact]
        public async Task AbortExceededAndRefusedConnection()
        {
            var brivaLor = Connect();
            // The purchase runs on a pool thread because StartTransaction blocks. After 700 ms
            // Abort is called from this thread, and the running call returns Aborted.
            var running = Task.Run(() => brivaLor.StartTransaction(TransactionType.Purchase, 300, "ORD-3"));
            await Task.Delay(700);
            brivaLor.Abort();
            Assert.Equal(TransactionStatus.Aborted, (await running).Result);

            // 200000 cents is above the stub's limit, so the result is AmountExceeded and carries
            // no receipts.
            var exceeded = brivaLor.StartTransaction(TransactionType.Purchase, 200000, "ORD-4");
            Assert.Equal(TransactionStatus.AmountExceeded, exceeded.Result);
            Assert.Empty(exceeded.Receipts);
            Assert.Equal("Amount exceeded: authorization failure", Tools.GetTransactionStatusDescription(exceeded.Result));

            // ECR9 is not paired with the stub, so a purchase returns Aborted and Connected stays
            // false.
            var unpaired = Connect("ECR9");
            Assert.Equal(TransactionStatus.Aborted, unpaired.StartTransaction(TransactionType.Purchase, 100, "ORD-5").Result);
            Assert.False(unpaired.Connected);
        }

        [Fact]
        public async Task WithoutTheCertificateInitFailsAndEftReportsIt()
        {
            var terminal = new Terminal.CyviVia.CyviViaTerminal();
            var config = new Terminal.CyviVia.Configuration { ECRId = "ECR1" };
            // Without the certificate, Init throws.
            await Assert.ThrowsAnyAsync<Exception>(() => terminal.Init("CyviVia", new ZenroNo.SocketLocalCreator(), config, false, null));

            // Through the harness the failed Init opens a dialog, which the test closes.
            // Afterwards the terminal is not connected and the journal shows an EXCEPTION row
            // naming the certificate file.
            using (var h = new ProgramHarness(new Terminal.CyviVia.CyviViaTerminal(), config))
            {
                var init = h.Init();
                await h.Click(ConfigRes.Close);
                await init;
                Assert.False(h.Eft.Terminal.Connected);
                Assert.Contains(h.JournalRows, r => r.StartsWith("Result: EXCEPTION") && r.Contains("Aca_Client.p12"));
            }
        }
    }
}
