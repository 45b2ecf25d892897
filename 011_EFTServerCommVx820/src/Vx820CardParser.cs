using EFTServer.Terminal;

namespace EFTServer.Comm.Vx820
{
    public static class Vx820CardParser
    {
        public static CardType GetUsedCard(string cardCircuit)
        {
            CardType result;
            switch (cardCircuit)
            {
                case "AMEX":
                    result = CardType.Amex;
                    break;
                case "VISA":
                    result = CardType.Visa;
                    break;
                case "CMFC":
                    result = CardType.Comfort;
                    break;
                case "JCB":
                    result = CardType.JCB;
                    break;
                case "MAES":
                    result = CardType.Maestro;
                    break;
                case "ECMC":
                    result = CardType.Mastercard;
                    break;
                case "PRLI":
                    result = CardType.Primeline;
                    break;
                case "VPAY":
                    result = CardType.V_pay;
                    break;
                case "BANK":
                    result = CardType.Bank;
                    break;
                case "EPWS":
                    result = CardType.EPWS;
                    break;
                case "DINS":
                    result = CardType.diners;
                    break;
                case "CUP":
                    result = CardType.CUP;
                    break;
                case "BASI":
                    result = CardType.Basic_card;
                    break;
                case "CCV":
                    result = CardType.CCV_card;
                    break;
                case "COMP":
                    result = CardType.Company_card;
                    break;
                case "EQUE":
                    result = CardType.Equen_WL;
                    break;
                case "YOUR":
                    result = CardType.Yourgift;
                    break;
                case "GIFT":
                    result = CardType.Giftcard;
                    break;
                case "MP01":
                    result = CardType.MP01;
                    break;
                case "VIDB":
                    result = CardType.Visa_Debit;
                    break;
                case "MCDB":
                    result = CardType.Visa_Debit;
                    break;
                default:
                    result = CardType.Unknown;
                    break;
            }
            return result;
        }

        public static string GetCardName(string cardCircuit)
        {
            var result = cardCircuit;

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
