/*
 * Maps a card-circuit code reported by the terminal to the program's CardType and to a display
 * name. Both methods switch on the same set of codes, and matching is exact and case-sensitive.
 * For an unknown code, GetUsedCard gives CardType.Unknown, while GetCardName returns the code
 * itself unchanged.
 */
using EFTServer.Terminal;

namespace EFTServer.Comm.Vx820
{
    public static class Vx820CardParser
    {
        /// <summary>
        /// Returns the CardType for a circuit code. The code must equal a case label exactly, so
        /// "visa" or " VISA" falls to the default branch.
        /// </summary>
        public static CardType GetUsedCard(string cardCircuit)
        {
            CardType result;
            // A null code matches no case and reaches the default branch rather than throwing.
            switch (cardCircuit)
            {
                // Most codes have four letters; JCB, CUP and CCV have three. Each case matches
                // only that exact uppercase text.
                case "AMEX":
                    result = CardType.CreditAMEX;
                    break;
                case "VISA":
                    result = CardType.CreditVISA;
                    break;
                case "CMFC":
                    result = CardType.Comfort;
                    break;
                case "JCB":
                    result = CardType.CreditJCB;
                    break;
                case "MAES":
                    result = CardType.CreditEDCMAESTRO;
                    break;
                case "ECMC":
                    result = CardType.CreditMASTER;
                    break;
                case "PRLI":
                    result = CardType.PrimeLine;
                    break;
                case "VPAY":
                    result = CardType.VPay;
                    break;
                case "BANK":
                    result = CardType.GenericDebitCard;
                    break;
                case "EPWS":
                    result = CardType.EPWS;
                    break;
                case "DINS":
                    result = CardType.CreditDINERS;
                    break;
                case "CUP":
                    result = CardType.CUP;
                    break;
                case "BASI":
                    result = CardType.BasicCard;
                    break;
                case "CCV":
                    result = CardType.CCVCard;
                    break;
                case "COMP":
                    result = CardType.CompanyCards;
                    break;
                case "EQUE":
                    result = CardType.EquensWL;
                    break;
                case "YOUR":
                    result = CardType.Yourgift;
                    break;
                case "GIFT":
                    result = CardType.Giftcard;
                    break;
                case "MP01":
                    result = CardType.Payconiq;
                    break;
                case "VIDB":
                    result = CardType.VisaDebit;
                    break;
                case "MCDB":
                    result = CardType.MastercardDebit;
                    break;
                // Any code not listed, including an empty string, yields CardType.Unknown; no
                // exception is thrown.
                default:
                    result = CardType.Unknown;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns a readable card name for a circuit code. It uses the same codes as GetUsedCard,
        /// so a new circuit needs a case in both switches.
        /// </summary>
        public static string GetCardName(string cardCircuit)
        {
            // Because the result starts as the input, an unlisted code is shown as given: "ABCD"
            // returns "ABCD", and null returns null.
            var result = cardCircuit;

            // Several cases, such as VISA, JCB, BANK, EPWS and CUP, return the code text
            // unchanged; dropping them would not alter the output.
            switch (cardCircuit)
            {
                case "AMEX":
                    result = "American Express";
                    break;
                case "VISA":
                    result = "VISA";
                    break;
                case "CMFC":
                    result = "Comfort card";
                    break;
                case "JCB":
                    result = "JCB";
                    break;
                case "MAES":
                    result = "Maestro";
                    break;
                case "ECMC":
                    result = "MasterCard";
                    break;
                case "PRLI":
                    result = "Prime Line";
                    break;
                case "VPAY":
                    result = "V Pay";
                    break;
                case "BANK":
                    result = "BANK";
                    break;
                case "EPWS":
                    result = "EPWS";
                    break;
                case "DINS":
                    result = "Diners";
                    break;
                case "CUP":
                    result = "CUP";
                    break;
                case "BASI":
                    result = "Basic Card";
                    break;
                case "CCV":
                    result = "CCV Card";
                    break;
                case "COMP":
                    result = "Company Cards";
                    break;
                case "EQUE":
                    result = "Equens WL";
                    break;
                case "YOUR":
                    result = "Yourgift";
                    break;
                case "GIFT":
                    result = "Giftcard";
                    break;
                case "MP01":
                    result = "Payconiq";
                    break;
                case "VIDB":
                    result = "Visa Debit";
                    break;
                case "MCDB":
                    result = "MasterCard Debit";
                    break;
            }
            return result;
        }
    }
}
