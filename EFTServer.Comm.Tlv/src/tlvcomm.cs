/*
 * Defines the numeric vocabulary of a tag-length-value terminal protocol as enums, plus one
 * delegate for disconnect notifications. Each enum's underlying type (byte, ushort, int or uint)
 * fixes the range of values it can hold. Tag values name fields, MessageType values name whole
 * messages, and the remaining enums give the meaning of the numbers carried in particular fields.
 * Flags enums combine single-bit members, and the other enums are read as exact values. An enum
 * accepts any number of its underlying type, so a value from outside this list stays numeric and
 * has no name.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EFTServer.Comm.Tlv
{
    /// <summary>
    /// Values start at 1, so default(CancelReason), which is 0, matches no named member.
    /// </summary>
    public enum CancelReason : ushort
    {
        Manual = 0x01,
        System = 0x02,
    }

    /// <summary>
    /// ISO 4217 numeric currency codes.
    /// </summary>
    public enum CurrencyCode : ushort
    {
        /// <summary>
        /// Only one code is named; any other ISO 4217 number, such as 840, can still be cast in as
        /// a ushort, but ToString then returns the digits instead of a name.
        /// </summary>
        EUR = 978,
    }

    /// <summary>
    /// The values are sparse and fall in the 1000s, 2000s and 3000s. A brand number that is not
    /// listed still casts into the enum, and Enum.IsDefined returns false for it.
    /// </summary>
    public enum CardBrandIdentifier : ushort
    {
        BancontactMisterCash_Domestic = 1001,
        VisaElectron = 1002,
        VPay = 1003,
        Maestro = 1009,
        WLCompanycards_Domestic = 1011,
        WLCompanycards_International = 1012,
        Bancontact = 1013,
        CartesBancaires = 1020,
        Payconiq = 1030,
        GoodPay = 1040,
        Visa = 2002,
        MasterCard = 2003,
        AMEX = 2004,
        DinersDiscover = 2005,
        JCB = 2007,
        UnionPay = 2008,
        Monizze = 2009,
        CMFC = 2012,
        BasicCard = 2014,
        BuyWay = 3001,
        PASS = 3002,
        Sodexo = 3003,
        Edenred = 3004,
        CCVCard = 3013,
        Travelcard = 3014,
        CompanyCards = 3020,
        WorldlineWL = 3021,
        EquensWL = 3100,
        Yourgift = 3200,
        Giftcard = 3300,
        Kadoz = 3400,
        RES = 3401,
    }

    /// <summary>
    /// None is 0, so an unset field of this type reads as None.
    /// </summary>
    public enum IntermediateResultMode : ushort
    {
        None = 0,
        IntermediateResult = 1,
        IntermediateResultNoResponse = 2,
    }

    /// <summary>
    /// Like CancelReason, this enum has no member at 0, so the default value is unnamed.
    /// </summary>
    public enum KeepAliveReason : ushort
    {
        Timer = 0x01,
        Status = 0x02,
    }

    /// <summary>
    /// Each request code is even and its response is the request plus one; for example,
    /// KeepAliveRequest 0x12 (18) pairs with KeepAliveResponse 0x13 (19). InformationReport 0x50
    /// has no response partner. The Tm codes begin at 0x3E8 (1000).
    /// </summary>
    public enum MessageType : int
    {
        HelloRequest = 0x0010,
        HelloResponse = 0x0011,
        KeepAliveRequest = 0x0012,
        KeepAliveResponse = 0x0013,
        ByeRequest = 0x0014,
        ByeResponse = 0x0015,
        TransactionRequest = 0x0030,
        TransactionResponse = 0x0031,
        TotalsRequest = 0x0032,
        TotalsResponse = 0x0033,
        LastTransactionTicketRequest = 0x0034,
        LastTransactionTicketResponse = 0x0035,
        CancelRequest = 0x0036,
        CancelResponse = 0x0037,
        LastTransactionStatusRequest = 0x0038,
        LastTransactionStatusResponse = 0x0039,
        PrintConfirmationRequest = 0x0040,
        PrintConfirmationResponse = 0x0041,
        PrintRequest = 0x0042,
        PrintResponse = 0x0043,
        IntermediateResultRequest = 0x0044,
        IntermediateResultResponse = 0x0045,
        InformationReport = 0x0050,
        SettingsRequest = 0x0052,
        SettingsResponse = 0x0053,
        VersionInformationRequest = 0x005a,
        VersionInformationResponse = 0x005b,
        TmTransparentModeRequest = 0x03e8,
        TmTransparentModeResponse = 0x03e9,
        TmUiControlRequest = 0x03ea,
        TmUiControlResponse = 0x03eb,
        TmAuthenticateRequest = 0x03ec,
        TmAuthenticateResponse = 0x03ed,
        TmReadCardDataRequest = 0x03ee,
        TmReadCardDataResponse = 0x03ef,
        TmWriteCardDataRequest = 0x03f0,
        TmWriteCardDataResponse = 0x03f1,
    }

    /// <summary>
    /// TerminalAndCashRegister equals Terminal | CashRegister (1 | 2 = 3). For that value,
    /// HasFlag(Terminal) and HasFlag(CashRegister) both return true, and ToString returns the
    /// combined name rather than a list of flags.
    /// </summary>
    [Flags]
    public enum PrintOrigin : ushort
    {
        Terminal = 0x0001,
        CashRegister = 0x0002,
        TerminalAndCashRegister = 0x0003,
    }

    /// <summary>
    /// ResultOK is 0, so an unset PrintResult reads as success.
    /// </summary>
    public enum PrintResult : int
    {
        ResultOK = 0x00000000,
        Failed = 0x00000001,
    }

    public enum RebootAndClearType : ushort
    {
        /// <summary>
        /// Justreboot is 0 and is therefore the default. The three clear levels follow as 1, 2 and
        /// 3.
        /// </summary>
        Justreboot = 0x0000,
        PartiallyClearCTAPDatabase = 0x0001,
        FullyClearCTAPDatabase = 0x0002,
        DeleteCTAPDatabase = 0x0003,
    }

    /// <summary>
    /// Mandatory is 0, so any Requirement that is never assigned reads as Mandatory.
    /// </summary>
    public enum Requirement : int
    {
        Mandatory = 0x00000000,
        Optional = 0x00000001,
        Echoed = 0x00000002,
        Conditional = 0x00000003,
    }

    /// <summary>
    /// The codes are exact values, not flags. 6 to 9 and 0x1F to 0x3E7 are unassigned. The Tm codes
    /// start at 0x3E8 (1000), the same base as the Tm message types.
    /// </summary>
    public enum ResultCode : uint
    {
        ResultOK = 0x00000000,
        PrinterError = 0x00000001,
        BatteryError = 0x00000002,
        NetworkError = 0x00000003,
        RdmBusy = 0x00000004,
        TdrFull = 0x00000005,
        Cancelled = 0x0000000A,
        CancelFailed = 0x0000000B,
        Rejected = 0x0000000C,
        NotAvailable = 0x0000000D,
        LastTicketNotPrinted = 0x0000000E,
        NoPendingPrintRequest = 0x0000000F,
        IncompatibleVersion = 0x00000010,
        CardNotRemoved = 0x00000011,
        ParameterMissing = 0x00000012,
        ParameterInvalid = 0x00000013,
        CtapBlocked = 0x00000014,
        CtapInvalidAmount = 0x00000015,
        CtapInvalidCurrency = 0x00000016,
        CtapCustomerAborted = 0x00000017,
        CtapMerchantAborted = 0x00000018,
        CtapCardRemoved = 0x00000019,
        CtapCardNotSupported = 0x0000001A,
        CtapCardInvalid = 0x0000001B,
        CtapCardProblem = 0x0000001C,
        CtapBusy = 0x0000001D,
        CtapError = 0x0000001E,
        TmError = 0x000003E8,
        TmNotAvailable = 0x000003E9,
        TmTimeout = 0x000003EA,
        TmNotInTransparentMode = 0x000003EB,
        TmAuthenticationFailed = 0x000003EC,
        TmNotAuthenticated = 0x000003ED,
        TmReadDataFailed = 0x000003EE,
        TmWriteDataFailed = 0x000003EF,
        TmAlreadyInTransparentMode = 0x000003F0,
    }

    /// <summary>
    /// The backing type is uint because SecuritySchemeIdentifier (0x00DF8204) needs three bytes,
    /// while every other tag fits in two. The members are not in ascending order; for example, 0x5e
    /// comes before 0x5a. No two members share a value, so a value maps back to exactly one name.
    /// AutorisationCode (0x5e) and AuthorisationCode (0x1F70) are different tags.
    /// </summary>
    public enum Tag : uint
    {
        TransactionStage = 0x0000000e,
        StageMessage = 0x0000000f,
        ProtocolId = 0x00000010,
        MessageType = 0x00000011,
        TerminalId = 0x00000012,
        EcrId = 0x00000013,
        SequenceNumber = 0x00000014,
        KeepAliveReason = 0x00000015,
        ResultCode = 0x00000016,
        ByeReason = 0x00000017,
        Language = 0x00000018,
        TerminalState = 0x00000019,
        TransactionId = 0x0000001a,
        PrintResult = 0x0000001b,
        Mdc = 0x0000001c,
        MerchantText = 0x0000001d,
        CancelReason = 0x0000001e,
        IpAddress = 0x00000040,
        PortNumber = 0x00000041,
        ConnectionTimeout = 0x00000047,
        ConnectionRetries = 0x00000048,
        KeepAliveInterval = 0x00000049,
        TicketType = 0x0000004a,
        TicketHeader = 0x0000004b,
        TicketBody = 0x0000004c,
        TicketFooter = 0x0000004d,
        PrintOrigin = 0x0000004e,
        PaperWidth = 0x0000004f,
        Amount = 0x00000050,
        CurrencyCode = 0x00000051,
        CurrencyExponent = 0x00000052,
        ProgressReportLanguage = 0x00000053,
        TransactionType = 0x00000054,
        MerchantTransactionReference = 0x00000055,
        TransactionResult = 0x00000056,
        TransactionDateTime = 0x00000057,
        IntermediateResultMode = 0x00000058,
        TransactionMode = 0x00000059,
        AutorisationCode = 0x0000005e,
        SettingId = 0x0000005a,
        SettingType = 0x0000005b,
        SettingValue = 0x0000005c,
        SettingResult = 0x0000005d,
        ApplicationId = 0x00000080,
        LogicalId = 0x00000081,
        SerialNumber = 0x00000082,
        VersionNumber = 0x00000083,
        VersionString = 0x00000084,
        ExtraInformationName = 0x00000085,
        ExtraInformationValue = 0x00000086,
        ExtraInformationUnit = 0x00000087,
        Group_EncryptionParameters = 0x000000a0,
        Group_CommunicationParameters = 0x000000a1,
        Group_SupportedLanguages = 0x000000a2,
        Group_TransactionData = 0x000000a3,
        Group_ConnectionParameters = 0x000000a4,
        Group_PrintData = 0x000000a5,
        Group_TicketData = 0x000000a6,
        Group_ExtraInformation = 0x000000a7,
        Group_TransactionInformation = 0x000000a8,
        Group_TcpParameter = 0x000000a9,
        Group_UsbParameters = 0x000000aa,
        Group_SerialParameters = 0x000000ab,
        Group_Settings = 0x000000ac,
        Group_SettingsResult = 0x000000ad,
        Group_AcquirerList = 0x000000e7,
        Group_SecuritySchemeList = 0x0000bf01,
        Group_Header = 0x000000e1,
        Group_Body = 0x000000e2,
        Group_Footer = 0x000000e3,
        Group_TableRecord = 0x000000ef,
        Group_Root = 0x000000f0,
        TmTransparentMode = 0x00001f01,
        TmCardDetectionTimeout = 0x00001f02,
        TmCardUid = 0x00001f10,
        TmCardAtr = 0x00001f11,
        TmCardType = 0x00001f12,
        TmDisplayText = 0x00001f20,
        TmBeepType = 0x00001f21,
        TmLedControl = 0x00001f22,
        TmKey = 0x00001f30,
        TmAddress = 0x00001f31,
        TmDataSize = 0x00001f32,
        TmData = 0x00001f33,
        Group_TmTransparentMode = 0x00003F01,
        Group_TmUiControl = 0x00003F02,
        CardBrandIdentifier = 0x0000DF5F,
        AuthorisationCode = 0x00001F70,
        Token = 0x00001f71,
        CardholderLanguage = 0x0000df1a,
        TotalsType = 0x00005F54,
        AcquirerLabelName = 0x0000DF69,
        AcquirerIdentifier = 0x0000DF68,
        PendingMessagesOperation = 0x000000C2,
        RebootAndClearType = 0x000000C1,
        SecuritySchemeIdentifier = 0x00DF8204,
    }

    /// <summary>
    /// Each member is one bit, so several states can be combined, as in Transaction | Printer =
    /// 0x81.
    /// </summary>
    [Flags]
    public enum TerminalState : uint
    {
        Transaction = 0x00000001,
        LastTransaction = 0x00000002,
        LastTicket = 0x00000004,
        Totals = 0x00000008,
        Bye = 0x00000010,
        BatteryLow = 0x00000020,
        Cancel = 0x00000040,
        Printer = 0x00000080,
        /// <summary>
        /// All ORs the eight bits 1 through 0x80 together, which gives 0xFF (255).
        /// </summary>
        All = Transaction | LastTransaction | LastTicket | Totals | Bye | BatteryLow | Cancel | Printer
    }

    public enum TicketType : ushort
    {
        Merchant = 0x0001,
        CardHolder = 0x0002,
        Journal = 0x0003,
        Totals = 0x0004,
    }

    /// <summary>
    /// The handler receives the TlvClientComm instance that disconnected, so one handler can serve
    /// several connections. It also receives the proper flag supplied by the caller.
    /// </summary>
    public delegate void TlvClientCommDisconnectedDelegate(TlvClientComm tlvClientComm, bool proper);

    /// <summary>
    /// Success is 0, so an unassigned beep type reads as Success.
    /// </summary>
    public enum TmBeepType : int
    {
        Success = 0x00000000,
        Failure = 0x00000001,
        Attention = 0x00000002,
    }

    /// <summary>
    /// Each LED has its own bit. For example, Led1 | Led3 gives 5, and All is 0x0F, which means all
    /// four LEDs are selected.
    /// </summary>
    [Flags]
    public enum TmLedControl : int
    {
        None  = 0x00000000,
        Led1 = 0x00000001,
        Led2 = 0x00000002,
        Led3 = 0x00000004,
        Led4 = 0x00000008,
        All = Led1 | Led2 | Led3 | Led4,
    }

    /// <summary>
    /// This is not a Flags enum, so CurrentAndPreviousPeriodTotals is the separate value 5, not a
    /// bitwise combination of 3 and 4.
    /// </summary>
    public enum TotalsType : ushort
    {
        XTotals = 0x0001,
        ZTotals = 0x0002,
        CurrentPreriodTotals = 0x0003,
        PreviousPeriodTotals = 0x0004,
        CurrentAndPreviousPeriodTotals = 0x0005,
    }

    /// <summary>
    /// Approved is 0, so default(TransactionResult) reads as Approved even if no result has been
    /// set.
    /// </summary>
    public enum TransactionResult : ushort
    {
        Approved = 0x0000,
        Error = 0x0001,
        Declined = 0x0002,
        Stopped = 0x0003,
        TechnicalProblem = 0x0004,
        TransparentMode = 0x0005,
    }

    /// <summary>
    /// The values run from None (0) to CardRemoved (0x0e = 14) with no gaps, so any number from 0
    /// to 14 has a name.
    /// </summary>
    public enum TransactionStage : ushort
    {
        None = 0x0000,
        WaitingForCard = 0x0001,
        WaitingForPin = 0x0002,
        WaitingForTransaction = 0x0003,
        Finished = 0x0004,
        WaitingForTipInput = 0x0005,
        WaitingForConfirmationService = 0x0006,
        WaitingForConfirmationAmount = 0x0007,
        WaitingForConfirmationServiceAndAmount = 0x0008,
        WaitingForCardRemoval = 0x0009,
        WaitingForLastTransactionResult = 0x000a,
        WaitingForApplicationSelection = 0x000b,
        CardDetected = 0x000c,
        WaitingForIntermediateResult = 0x000d,
        CardRemoved = 0x000e,
    }

    /// <summary>
    /// Values start at 1, and 8, 0x0E and 0x0F are unassigned. The default value 0 therefore has no
    /// name.
    /// </summary>
    public enum TransactionType : int
    {
        Payment = 0x00000001,
        CashAdvance = 0x00000002,
        PreAuthorization = 0x00000003,
        PaymentCompletion = 0x00000004,
        CardValidityCheck = 0x00000005,
        Refund = 0x00000006,
        DeferredPayment = 0x00000007,
        Cancellation = 0x00000009,
        CancellationPayment = 0x0000000A,
        CancellationCashAdvance = 0x0000000B,
        CancellationPreAuthorization = 0x0000000C,
        CancellationPaymentCompletion = 0x0000000D,
        UpdatePreAuthorization = 0x00000010,
        OriginalCredit = 0x00000011
    }

    /// <summary>
    /// The first byte of an extra information unit.
    /// </summary>
    public enum UnitPrefix : byte
    {
        /// <summary>
        /// None is the only prefix defined, so any other first byte stays numeric.
        /// </summary>
        None = 0x00,
    }

    /// <summary>
    /// None is 0 and is the default. Bytes, Seconds and Bps follow as 1, 2 and 3.
    /// </summary>
    public enum Unit : ushort
    {
        None = 0x0000,
        Bytes = 0x0001,
        Seconds = 0x0002,
        Bps = 0x0003,
    }
}
