using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace EFTServer.Terminal.Adyen
{
    internal static class Tools
    {

        /// <summary>
        /// Parses receipts to new format
        /// </summary>
        public static IEnumerable<EFTReceipt> ParseReceipts(this EFTServer.Comm.Adyen.AdyenPosReceipts receipts, string receiptNumber = null)
        {
            var cardHolder = receipts.GetCardHolderReceipt();
            var cardHolderLines = new List<PrintLine>();
            // Lines keep header, content, footer order, each with all three print flags false.
            cardHolderLines.AddRange(cardHolder.ReceiptHeader.Select(l => new PrintLine(l, false, false, false)));
            cardHolderLines.AddRange(cardHolder.ReceiptContent.Select(l => new PrintLine(l, false, false, false)));
            cardHolderLines.AddRange(cardHolder.ReceiptFooter.Select(l => new PrintLine(l, false, false, false)));

            var merchant = receipts.GetMerchantReceipt();
            var merchantLines = new List<PrintLine>();
            merchantLines.AddRange(merchant.ReceiptHeader.Select(l => new PrintLine(l, false, false, false)));
            merchantLines.AddRange(merchant.ReceiptContent.Select(l => new PrintLine(l, false, false, false)));
            merchantLines.AddRange(merchant.ReceiptFooter.Select(l => new PrintLine(l, false, false, false)));

            var rs = new List<EFTReceipt>();
            // A receipt with no header, content or footer lines is left out, so the result holds
            // zero, one or two receipts, customer before merchant.
            if (cardHolderLines.Count > 0)
            {
                // Only the customer receipt gets true for the last argument; both receipts share
                // the same receiptNumber.
                rs.Add(new EFTReceipt(receiptNumber, ReceiptType.CustomerReceipt, cardHolderLines, true));
            }
            if (merchantLines.Count > 0)
            {
                rs.Add(new EFTReceipt(receiptNumber, ReceiptType.MerchantReceipt, merchantLines, false));
            }

            return rs;
        }

        /// <summary>
        /// Converts byte array to image
        /// </summary>
        public static Image ImageFromByteArray(byte[] bitmapData)
        {
            try
            {
                // The stream stays open, as the image reads from it for as long as it lives. Any
                // failure, including null or unreadable bytes, is caught and returns null instead
                // of throwing, so callers must check for null.
                return Image.FromStream(new MemoryStream(bitmapData));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Merges 2 dictionaries
        /// </summary>
        public static void AddRange<T, T2>(this System.Collections.Generic.Dictionary<T, T2> target, System.Collections.Generic.Dictionary<T, T2> source)
        {
            foreach (var kv in source)
            {
                // On a duplicate key the value from source replaces the one in target, so source
                // always wins; a null source throws.
                if (!target.ContainsKey(kv.Key))
                {
                    target.Add(kv.Key, kv.Value);
                }
                else
                {
                    target[kv.Key] = kv.Value;
                }
            }
        }
    }
}
