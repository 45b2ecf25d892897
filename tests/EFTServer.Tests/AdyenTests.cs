/*
 * Runs the Adyen plug-in through EFT against its stub, with ProgramHarness loading it with
 * address, merchant and username settings. Payment, refund, reprint, terminal info and a cancelled
 * payment share one session, so each step can check what the earlier ones left behind. For
 * example, the reprint expects the refund's reference. A second test checks that Init refuses a
 * configuration without the username setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Terminal;
using Xunit;

namespace EFTServer.Tests
{
    /// <summary>
    /// The Adyen plug-in as the program loads it, with EFT over it and stubs/adyen.
    /// </summary>
    [Collection("program")]
    public class AdyenTests
    {
        [Fact]
        public async Task PaymentRefundReprintInfoAndCancel()
        {
            using (var h = await ProgramHarness.Start(ProgramHarness.Plugin("Adyen", ("Address", "127.0.0.1"), ("Merchant", "ShopNL"), ("AdyenUsername", "ws@shop"))))
            {
                // The e-journal file is named after today's date. Its current length, or 0 if it
                // does not exist yet, is recorded so that the later check only searches text this
                // payment appended, not lines from earlier runs.
                var eJournal = Path.Combine(KnownPaths.TerminalLogsPath(h.Interface), $"{DateTime.Now:yyyyMMdd}.ejournal");
                var written = File.Exists(eJournal) ? File.ReadAllText(eJournal).Length : 0;
                var payment = await h.Eft.StartPayment(h.Display, h.Printer, false, 750, "1000000011", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, payment.Result);
                Assert.Equal(CardType.CreditMASTER, payment.CardType);
                Assert.Equal(new[] { ReceiptType.CustomerReceipt, ReceiptType.MerchantReceipt }, payment.Receipts.Select(r => r.ReceiptType).ToArray());
                Assert.All(payment.Receipts, r => Assert.Contains(r.Lines, l => l.Value == "Amount: 7.50 EUR"));
                Assert.Contains("Reference: " + payment.ReceiptNumber, h.ReceiptLines);
                Assert.Contains("END OK receipt=" + payment.ReceiptNumber, File.ReadAllText(eJournal).Substring(written));

                var refund = await h.Eft.StartRefund(h.Display, h.Printer, false, 250, "1000000029", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, refund.Result);
                Assert.Contains(refund.Receipts.First().Lines, l => l.Value == "REFUND");

                // The reprint is expected to carry the refund's reference, which only holds
                // because it runs right after the refund.
                var reprint = await h.Eft.Reprint(h.Display, h.Printer, "1000000037", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, reprint.Result);
                Assert.Contains(reprint.Receipts.First().Lines, l => l.Value == "Reference: " + refund.ReceiptNumber);

                var info = await h.Eft.TerminalInfo(CancellationToken.None);
                // The serial number reported by the stub is built from the configured address, and
                // the merchant appears indented.
                Assert.Contains("Snr: SN-127.0.0.1", info);
                Assert.Contains("  ShopNL", info);

                // The token cancels 500 ms into the payment, and EFT reports this as Aborted
                // rather than throwing.
                using (var cts = new CancellationTokenSource(500))
                {
                    var cancelled = await h.Eft.StartPayment(h.Display, h.Printer, false, 900, "1000000045", DateTime.Now, cts.Token);
                    Assert.Equal(TransactionResultEnum.Aborted, cancelled.Result);
                }
            }
        }

        [Fact]
        public async Task InitWithoutMerchantOrUserRefuses()
        {
            // Only AdyenUsername is left out, and that alone makes Init throw a plain Exception
            // whose message is MSG_NO_SETTINGS.
            var (terminal, config) = ProgramHarness.Plugin("Adyen", ("Address", "127.0.0.1"), ("Merchant", "ShopNL"));
            var refused = await Assert.ThrowsAsync<Exception>(() => terminal.Init("Adyen", new ZenroNo.SocketLocalCreator(), config, false, null));
            Assert.Equal(ConfigRes.MSG_NO_SETTINGS, refused.Message);
        }
    }
}
