/*
 * Tests the CTEP device manager against its stub terminal. A class fixture starts the library once
 * on port 19000 and waits for the stub to connect, and every test then uses that one device.
 * Because of this, the last result and the balance seen in one test include transactions from the
 * others. Run wraps the callback-based transaction in a task and can cancel it after a delay.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Comm.CTEP;
using Xunit;

namespace EFTServer.Tests
{
    /// <summary>
    /// EFTServer.Comm.CTEP's device manager and transactions against stubs/ctep (amounts above 1000.00 refused).
    /// </summary>
    public class CtepTests : IClassFixture<CtepTests.Manager>
    {
        public class Manager : IDisposable
        {
            public readonly CTEPDeviceManager DeviceManager = new CTEPDeviceManager();
            public readonly CTEPPosDevice Device;

            public Manager()
            {
                // DeviceConnected is set before InitLibrary so that a connection reported during
                // initialisation is still captured. Without a device within 10 s the fixture
                // throws TimeoutException.
                var connected = new TaskCompletionSource<CTEPPosDevice>();
                DeviceManager.DeviceConnected = d => connected.TrySetResult(d);
                DeviceManager.InitLibrary(19000, "EUR", ".");
                Device = connected.Task.Wait(10000) ? connected.Task.Result : throw new TimeoutException("no terminal");
            }

            /// <summary>
            /// ExitLibrary runs once, when every test in the class has finished with the fixture.
            /// </summary>
            public void Dispose() => DeviceManager.ExitLibrary();
        }

        private readonly CTEPPosDevice _device;

        public CtepTests(Manager manager) => _device = manager.Device;

        /// <summary>
        /// OnCompleted is assigned before Start so a quick result is not lost. The transaction is
        /// disposed only after its result arrives.
        /// </summary>
        private async Task<CTEPTransactionResult> Run(string reference, int cents, TransactionTypeEnum type, int requestId, int cancelAfterMs = -1)
        {
            var completed = new TaskCompletionSource<CTEPTransactionResult>();
            using (var transaction = _device.CreateTransaction(reference, cents, type, requestId))
            {
                transaction.OnCompleted = r => completed.TrySetResult(r);
                transaction.Start();
                // The default of -1 means no cancellation, and 0 cancels right after Start.
                if (cancelAfterMs >= 0)
                {
                    await Task.Delay(cancelAfterMs);
                    transaction.CancelTransaction();
                }
                return await completed.Task;
            }
        }

        [Fact]
        public async Task SaleRefundLastResultAndBalance()
        {
            // 1250 cents appears on the receipt as "12.50 EUR". The request id 7 comes back as
            // SaleSystemActionIdentifier.
            var sale = await Run("ORDER-7", 1250, TransactionTypeEnum.Sale, 7);
            Assert.True(sale.IsSuccess);
            Assert.Equal(7, sale.SaleSystemActionIdentifier);
            Assert.Equal("ORDER-7", sale.MerchantReference);
            Assert.Contains("Amount: 12.50 EUR", sale.Receipts.CardHolderReceipt);
            Assert.Contains("Reference: ORDER-7", sale.Receipts.MerchantReceipt);
            Assert.NotNull(sale.AID);
            Assert.NotEqual(CardBrandIdentifier.Unknown, sale.CardBrand);

            var refund = await Run("ORDER-8", 500, TransactionTypeEnum.Refund, 8);
            Assert.True(refund.IsSuccess);
            Assert.Contains("REFUND", refund.Receipts.CardHolderReceipt);

            // The last result is the refund, the most recent transaction on the shared device.
            var last = await _device.GetLastTransactionResult();
            Assert.Equal("ORDER-8", last.MerchantReference);

            // The balance holds one brand with one transaction of 12.50: the sale counts here but
            // the refund does not.
            var balance = (await _device.GetBalanceTerminalConsultation("")).ToList();
            var brand = Assert.Single(balance);
            Assert.Equal(sale.CardBrand, brand.CardBrand);
            Assert.Equal(1, brand.TransactionsNumber);
            Assert.Equal(12.50m, brand.CumulativeTotalAmount);
        }

        [Fact]
        public async Task CancelEndsTheSaleWithTheTerminalsIdentifier()
        {
            // The sale is cancelled 300 ms after it starts, and the result still carries request
            // id 26.
            var cancelled = await Run("ORDER-9", 700, TransactionTypeEnum.Sale, 26, cancelAfterMs: 300);
            Assert.False(cancelled.IsSuccess);
            Assert.Equal("CTEP_ERROR_CANCELLED - External Equipment Cancellation (2628)", cancelled.CTEPError);
            Assert.Equal(" CANCELLED", cancelled.MerchantText);
            Assert.Equal(26, cancelled.SaleSystemActionIdentifier);
        }

        [Fact]
        public async Task SdkErrorsSurfaceAsTheLibraryReportsThem()
        {
            // 200000 cents is 2000.00, above the stub's limit, so the terminal refuses it and the
            // error text and code come back unchanged.
            var refused = await Run("ORDER-10", 200000, TransactionTypeEnum.Sale, 10);
            Assert.False(refused.IsSuccess);
            Assert.Equal("CTEP_ERROR_REFUSED - Amount higher than authorized amount (4203)", refused.CTEPError);

            // An acquirer id the terminal does not know makes the balance call throw, with the
            // library's error text as the message.
            var error = await Assert.ThrowsAsync<Exception>(() => _device.GetBalanceTerminalConsultation("OTHER"));
            Assert.Equal("CTEP_ERROR_REFUSED - Unknown acquirer identifier (2000)", error.Message);
        }
    }
}
