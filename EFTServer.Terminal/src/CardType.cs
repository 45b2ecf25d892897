/*
 * Card and payment kinds a terminal reports in a TransactionResult. Named values run from 8 to 70
 * with gaps, and Unknown is 999999, so no member has the value 0 and default(CardType) matches no
 * name. DemoTerminal reports LetOSDecide for completed transactions and Unknown for aborts and
 * reconciliations.
 */
namespace EFTServer.Terminal
{
    public enum CardType
    {
        #region designated terminal

        NotPayed = 8,
        LetOSDecide = 9,
        Chipknip = 10,
        Bancontact = 11,
        CreditVISA = 12,
        CreditMASTER = 13,
        CreditAMEX = 14,
        CreditDINERS = 15,
        CreditAURORA = 16,
        CreditJCB = 17,
        CreditTELEPOST = 18,
        CreditEDCMAESTRO = 19,
        Offline = 20,
        Online = 21,
        EcCache = 22,
        Standard = 23,
        CreditLimit = 24,
        Credit = 25,
        PCard = 26,
        GeldKarte = 27,
        GenericDebitCard = 28,

        /// <summary>
        /// Postbank has the same value, 28, as GenericDebitCard, so the two compare equal and a
        /// stored 28 cannot say which one was meant.
        /// </summary>
        Postbank = 28,
        Comfort = 29,
        PrimeLine = 30,
        VPay = 40,
        EPWS = 41,
        CUP = 42,
        CMFC = 43,
        PRLI = 44,
        BasicCard = 45,
        YourgiftHG = 46,
        YourgiftGM = 47,
        YourgiftMM = 48,
        YourgiftBH = 49,
        YourgiftHT = 50,
        YourgiftFF = 51,
        Schoenenbon = 52,
        FashionCard = 53,
        YourgiftWD = 54,
        YourgiftGC = 55,
        CCVCard = 56,
        CultuurCard = 60,
        Intratuin = 61,
        Giftfor2 = 62,
        CompanyCards = 63,
        EquensWL = 64,
        Yourgift = 65,
        Giftcard = 66,
        GenericCreditCard = 67,
        Payconiq = 68,
        VisaDebit = 69,
        MastercardDebit = 70,

        #endregion

        Unknown = 999999
    }
}
