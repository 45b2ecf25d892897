/*
 * Finds a CardType first by AID prefix, then by a keyword in the card name. GetCardInfoByAId picks
 * the longest table prefix that starts the normalized AID. GetCardInfo falls back to the name
 * table only when that gives Unknown and a name is present.
 */
using System;
using System.Linq;

namespace EFTServer.Terminal
{
    /// <summary>
    /// Maps an EMV application id (AID), and failing that the card name the terminal printed, onto
    /// a CardType.
    /// </summary>
    public static class CardTypeHelper
    {
        // The longest prefix that matches wins, so a product's AID comes before its scheme's RID.
        private static readonly (string Aid, CardType CardType)[] Aids =
        {
            ("A0000000032020", CardType.VPay),
            ("A0000000043060", CardType.CreditEDCMAESTRO),
            ("A0000000042203", CardType.CreditEDCMAESTRO),
            ("A000000003", CardType.CreditVISA),
            ("A000000004", CardType.CreditMASTER),
            ("A000000025", CardType.CreditAMEX),
            ("A000000152", CardType.CreditDINERS),
            ("A000000065", CardType.CreditJCB),
            ("A000000333", CardType.CUP),
            ("A000000359", CardType.GenericDebitCard),
            ("D056000666", CardType.Bancontact),
            ("D27600002545", CardType.GeldKarte)
        };

        private static readonly (string Name, CardType CardType)[] Names =
        {
            ("V PAY", CardType.VPay),
            ("VPAY", CardType.VPay),
            ("MAESTRO", CardType.CreditEDCMAESTRO),
            ("VISA", CardType.CreditVISA),
            ("MASTER", CardType.CreditMASTER),
            ("AMEX", CardType.CreditAMEX),
            ("AMERICAN EXPRESS", CardType.CreditAMEX),
            ("DINERS", CardType.CreditDINERS),
            ("JCB", CardType.CreditJCB),
            ("UNIONPAY", CardType.CUP),
            ("BANCONTACT", CardType.Bancontact),
            ("PAYCONIQ", CardType.Payconiq)
        };

        public static CardType GetCardInfoByAId(string aid)
        {
            // Spaces are removed and letters upper-cased, so "a0 00 00 00 03 10 10" becomes
            // "A0000000031010"; null or empty input returns Unknown.
            var key = aid?.Replace(" ", "").ToUpperInvariant();
            if (string.IsNullOrEmpty(key))
                return CardType.Unknown;
            // E.g. "A0000000032020" matches both "A0000000032020" and "A000000003"; the
            // 14-character entry wins, giving VPay rather than CreditVISA.
            var match = Aids.Where(a => key.StartsWith(a.Aid, StringComparison.Ordinal)).OrderByDescending(a => a.Aid.Length).FirstOrDefault();
            // With no match, FirstOrDefault yields the default tuple, whose null Aid means
            // Unknown.
            return match.Aid == null ? CardType.Unknown : match.CardType;
        }

        public static CardType GetCardInfo(string aid, string cardName)
        {
            var cardType = GetCardInfoByAId(aid);
            if (cardType != CardType.Unknown || string.IsNullOrWhiteSpace(cardName))
                return cardType;
            var name = cardName.ToUpperInvariant();
            // The first entry in table order whose text occurs anywhere in the name wins, so
            // "MASTERCARD MAESTRO" maps to CreditEDCMAESTRO.
            var match = Names.FirstOrDefault(n => name.Contains(n.Name));
            return match.Name == null ? CardType.Unknown : match.CardType;
        }
    }
}
