/*
 * Unit tests for shared rules that need no terminal stub: receipt numbers with a Luhn check digit,
 * shift numbering in a configuration, plug-in loading from types or files, the resource-backed
 * enum converter, AsyncAutoResetEvent's handling of cancelled waits, and AID or card-name mapping
 * to card types.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Terminal;
using Xunit;

namespace EFTServer.Tests
{
    public class ReceiptNumberTests
    {
        [Fact]
        public void BuildsTenDigitsWithLuhnDigitAndParsesBack()
        {
            // The three parts fill the first nine digits and a check digit makes ten.
            // ParseReceiptNumber returns the same three values.
            var number = Helper.BuildReceiptNumber(12, 3, 45);
            Assert.Equal(10, number.Length);
            Assert.StartsWith("012030045", number);
            // Luhn returns the number unchanged when its last digit already checks.
            Assert.Equal(number, CheckDigit.Luhn(number));
            Assert.Equal((12, 3, 45), Helper.ParseReceiptNumber(number));
        }

        [Fact]
        public void LuhnFillsTheCheckDigit()
        {
            // Luhn replaces the last digit whatever it was, so ...710 and ...714 both become
            // ...713. Any non-digit character gives null instead.
            Assert.Equal("79927398713", CheckDigit.Luhn("79927398710"));
            Assert.Equal("79927398713", CheckDigit.Luhn("79927398714"));
            Assert.Null(CheckDigit.Luhn("12a"));
        }

        [Fact]
        public void OutOfRangePartsGiveNoNumber()
        {
            // A part too large for its digits gives null rather than a truncated number.
            Assert.Null(Helper.BuildReceiptNumber(1000, 1, 1));
        }

        [Fact]
        public void ParseRefusesTextAndNull()
        {
            // A string with a non-digit, a null string and a long of eleven digits are all refused
            // with InvalidCastException.
            Assert.Throws<InvalidCastException>(() => Helper.ParseReceiptNumber("12x4"));
            Assert.Throws<InvalidCastException>(() => Helper.ParseReceiptNumber((string) null));
            Assert.Throws<InvalidCastException>(() => Helper.ParseReceiptNumber(12345678901L));
        }
    }

    public class ShiftHelperTests
    {
        [Fact]
        public void ShiftChangesOnlyAfterReconciliationAndWraps()
        {
            // saves counts calls of the save callback that Configuration receives.
            int saves = 0;
            var config = new Terminal.Test.Configuration((t, c) => saves++) { ShiftNumber = 5 };

            // Without a reconciliation, a reset keeps shift 5 and saves nothing.
            Assert.Equal(5, config.GetCurrentShiftNumber(null, reset: true));
            Assert.Equal(0, saves);

            // After reconciliation a plain read still gives 5. The first reset moves to 6 and
            // clears the flag, so a second reset stays at 6. These calls save twice in all.
            config.SetShiftReconciliated(null);
            Assert.Equal(5, config.GetCurrentShiftNumber(null));
            Assert.Equal(6, config.GetCurrentShiftNumber(null, reset: true));
            Assert.Equal(6, config.GetCurrentShiftNumber(null, reset: true));
            Assert.False(config.ShiftReconciliated);
            Assert.Equal(2, saves);

            // The shift after 999 wraps to 1, not 1000 or 0.
            config.ShiftNumber = 999;
            config.SetShiftReconciliated(null);
            Assert.Equal(1, config.GetCurrentShiftNumber(null, reset: true));
        }
    }

    public class PluginTests
    {
        [Fact]
        public void PluginFromTypesReadsTheInterfaceName()
        {
            // The interface name "Demo" comes from the types alone, and CreateTerminal builds an
            // instance of the terminal type.
            var plugin = new TerminalPlugin(typeof(Terminal.Demo.DemoTerminal), typeof(Terminal.Demo.Configuration));
            Assert.Equal("Demo", plugin.Interface);
            Assert.IsType<Terminal.Demo.DemoTerminal>(plugin.CreateTerminal());
        }

        [Fact]
        public void LibraryWithoutTerminalIsRefused()
        {
            // An existing assembly with no terminal type fails with the message "Bad Library". A
            // path that does not exist gives FileNotFoundException instead.
            var zenroNo = typeof(ZenroNo.SocketLocal).Assembly.Location;
            Assert.Equal("Bad Library", Assert.Throws<Exception>(() => new TerminalPlugin(zenroNo)).Message);
            Assert.Throws<FileNotFoundException>(() => new TerminalPlugin("missing.dll"));
        }

        [Fact]
        public void EnumDescriptionConverterUsesResourceTexts()
        {
            // The converter shows the resource text "Separate" for separate, reads back both that
            // text and a plain member name like "integrated", and turns blank text into 0.
            var converter = new EnumDescriptionConverter(typeof(ReceiptOutputEnum));
            Assert.Equal("Separate", converter.ConvertTo(ReceiptOutputEnum.separate, typeof(string)));
            Assert.Equal(ReceiptOutputEnum.separate, converter.ConvertFrom("Separate"));
            Assert.Equal(ReceiptOutputEnum.integrated, converter.ConvertFrom("integrated"));
            Assert.Equal(0, converter.ConvertFrom(" "));
        }
    }

    public class AsyncAutoResetEventTests
    {
        [Fact]
        public async Task AReleasedWaitsTokenNoLongerCancelsTheNextWaiter()
        {
            // The first wait carries a token and is released by Set. Cancelling that token
            // afterwards must not end the next wait, which only the second Set may release.
            var signal = new AsyncAutoResetEvent(false);
            var source = new CancellationTokenSource();
            var first = signal.WaitOne(source.Token);
            signal.Set();
            await first;

            var next = signal.WaitOne();
            source.Cancel();
            signal.Set();
            await next;
        }

        [Fact]
        public async Task AnEarlierWaitsTokenLeavesNoDefaultSignal()
        {
            // Two waiters are released in order with 1 and 2. Cancelling the first, already
            // finished token must not queue a default value that the next wait would get instead
            // of 3.
            var signal = new AsyncAutoResetEvent<int>();
            var first = new CancellationTokenSource();
            var waits = new[] { signal.WaitOne(first.Token), signal.WaitOne(new CancellationTokenSource().Token) };
            signal.Set(1);
            signal.Set(2);
            Assert.Equal(new[] { 1, 2 }, await Task.WhenAll(waits));

            first.Cancel();
            var next = signal.WaitOne();
            signal.Set(3);
            Assert.Equal(3, await next);
        }
    }

    public class CardTypeHelperTests
    {
        [Theory]
        [InlineData("A0000000032020", CardType.VPay)]
        [InlineData("A0000009999999", CardType.Unknown)]
        [InlineData("", CardType.Unknown)]
        public void MapsAids(string aid, CardType expected)
        {
            // An unknown AID and an empty one both map to Unknown.
            Assert.Equal(expected, CardTypeHelper.GetCardInfoByAId(aid));
        }

        [Fact]
        public void FallsBackToTheCardName()
        {
            // An empty AID falls back to the card name. A known AID wins over a conflicting name,
            // giving VISA despite "Maestro". A null AID with an unknown name gives Unknown.
            Assert.Equal(CardType.CreditMASTER, CardTypeHelper.GetCardInfo("", "MasterCard"));
            Assert.Equal(CardType.CreditVISA, CardTypeHelper.GetCardInfo("A0000000031010", "Maestro"));
            Assert.Equal(CardType.Unknown, CardTypeHelper.GetCardInfo(null, "Store card"));
        }
    }
}
