/*
 * Loads the EasyBPI plug-in with ProgramHarness and drives payment, summary report and reprint
 * through EFT against its stub. It checks that a declined payment passes on the terminal's text
 * and that Init reads a settings file beside the plug-in. It also checks that the SerialPort
 * property's converter turns a listed port into text and back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Terminal;
using Xunit;

namespace EFTServer.Tests
{
    /// <summary>
    /// The EasyBPI plug-in as the program loads it, with EFT over it and stubs/easybpi.
    /// </summary>
    [Collection("program")]
    public class EasyBPITests
    {
        /// <summary>
        /// Each test gets a fresh harness with default plug-in settings.
        /// </summary>
        private static Task<ProgramHarness> Start() => ProgramHarness.Start(ProgramHarness.Plugin("EasyBPI"));

        [Fact]
        public async Task PaymentReconciliationAndReprint()
        {
            using (var h = await Start())
            {
                // 320 cents is printed as "Amount: 3.20 EUR".
                var payment = await h.Eft.StartPayment(h.Display, h.Printer, false, 320, "1000000011", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, payment.Result);
                Assert.Equal(CardType.Bancontact, payment.CardType);
                Assert.Equal(new[] { ReceiptType.CustomerReceipt, ReceiptType.MerchantReceipt }, payment.Receipts.Select(r => r.ReceiptType).ToArray());
                Assert.Contains("Amount: 3.20 EUR", h.ReceiptLines);

                // The report total equals the one payment made in this session.
                var report = await h.Eft.PrintSummaryReport(h.Display, h.Printer, "1000000029", null, DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, report.Result);
                Assert.Contains("Total: 3.20 EUR", report.Receipts.Single().Lines.Select(l => l.Value));

                var reprint = await h.Eft.Reprint(h.Display, h.Printer, "1000000037", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Success, reprint.Result);
                Assert.Contains("Amount: 3.20 EUR", reprint.Receipts.Single().Lines.Select(l => l.Value));
            }
        }

        [Fact]
        public async Task ADeclinedPaymentFailsWithTheTerminalsLastText()
        {
            using (var h = await Start())
            {
                // 200000 cents is declined. The result is Failed, and its message carries the
                // terminal's last text.
                var result = await h.Eft.StartPayment(h.Display, h.Printer, false, 200000, "1000000045", DateTime.Now, CancellationToken.None);
                Assert.Equal(TransactionResultEnum.Failed, result.Result);
                Assert.Contains("DECLINED: LIMIT EXCEEDED", result.Message);
            }
        }

        [Fact]
        public async Task InitTakesTheSettingsFileBesideThePlugin()
        {
            var (terminal, config) = ProgramHarness.Plugin("EasyBPI");
            // The file goes into a Settings folder next to the plug-in assembly. It is deleted in
            // finally so that later Init calls do not read it.
            var file = Path.Combine(Path.GetDirectoryName(terminal.GetType().Assembly.Location), "Settings", "Terminal.config");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<EFTConfiguration><Directory>BPI</Directory><EasyBPIHost>Host.exe</EasyBPIHost><IP>127.0.0.1</IP><Port>7000</Port></EFTConfiguration>");
            try
            {
                var log = new List<string>();
                // Only the message text of each log line is kept.
                terminal.OnLogLine = (message, ex, path, method, line) => log.Add(message);
                Assert.True(await terminal.Init("EasyBPI", new ZenroNo.SocketLocalCreator(), config, false, null));
                // Directory, host, IP and port come from the file. COM1 is not in the file, so it
                // is the configuration's own port.
                Assert.Contains("EasyBPI stand-in: Host.exe in BPI, 127.0.0.1:7000, COM1", log);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SerialPortConverterShowsAPortAndReadsItBack()
        {
            var (_, config) = ProgramHarness.Plugin("EasyBPI");
            // The converter is reached through TypeDescriptor, the same way a property grid reads
            // it.
            var property = TypeDescriptor.GetProperties(config)["SerialPort"];
            var text = property.Converter.ConvertToString(property.GetValue(config));
            Assert.StartsWith("COM1", text);
            // Any text after the port name, like " (Unavailable)", is dropped when converting
            // back, leaving COM3.
            var port = property.Converter.ConvertFromString("COM3 (Unavailable)");
            Assert.Equal("COM3", port.ToString());
            property.SetValue(config, port);
            Assert.Equal("COM3", property.GetValue(config).ToString());
        }
    }
}
