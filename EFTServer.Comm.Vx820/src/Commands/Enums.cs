/*
 * Shared enums and the common interface for the Vx820 message classes. XmlSerializer writes and
 * reads these enums by member name, so renaming a member changes the XML text and can break
 * parsing of replies, while the integer values matter only in code.
 */
namespace EFTServer.Comm.Vx820.Commands
{
    using System.Xml.Serialization;

    /// <summary>
    /// Used by CardServiceRequest and by the reply classes; member names must match the RequestType
    /// attribute text exactly.
    /// </summary>
    public enum CardRequestType
    {
        AbortRequest,
        CardPayment,
        CashAdvance,
        CardReservation,
        RepeatLastMessage,
        TicketReprint,
        PaymentRefund,
        PaymentReversal,
        CardValidation
    }
    /// <summary>
    /// Only EUR is chosen by the shown code, in the TotalAmount constructor; casting an int such as
    /// 978 yields EUR.
    /// </summary>
    [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    public enum CurrencyCode
    {
        JPY = 392,
        KRW = 410,
        TRL = 792,
        AED = 784,
        ARS = 32,
        AUD = 36,
        BGL = 100,
        BGN = 975,
        BRL = 986,
        BEF = 56,
        CAD = 124,
        CHF = 756,
        CNY = 156,
        CYP = 196,
        CZK = 203,
        DKK = 208,
        EEK = 233,
        EUR = 978,
        GBP = 826,
        HKD = 344,
        HRK = 191,
        HUF = 348,
        IDR = 360,
        ILS = 376,
        INR = 356,
        ISK = 352,
        LTL = 440,
        LVL = 428,
        MKD = 807,
        MTL = 470,
        MXN = 484,
        MXV = 979,
        MYR = 458,
        NOK = 578,
        NZD = 554,
        PLN = 985,
        ROL = 642,
        RUB = 643,
        RUR = 810,
        SAR = 682,
        SEK = 752,
        SGD = 702,
        SIT = 705,
        SKK = 703,
        THB = 764,
        USD = 840,
        YUM = 891,
        ZAR = 710,
        KWD = 414
    }

    /// <summary>
    /// Implemented by all six request and response classes, giving a common way to read and set the
    /// two header identifiers.
    /// </summary>
    public interface IVx820Command
    {
        string WorkstationID { get; set; }
        string RequestID { get; set; }
    }

    /// <summary>
    /// Member order differs from OverallResult, where Failure comes before DeviceUnavailable, so
    /// casting one to the other would turn DeviceUnavailable into Failure.
    /// </summary>
    public enum OutResult
    {
        Success,
        DeviceUnavailable,
        Failure
    }

    public enum OverallResult
    {
        Success,
        Failure,
        DeviceUnavailable,
        FormatError,
        ParsingError,
        ValidationError,
        MissingMandatoryData,
        TimedOut,
        Aborted,
        PrintLastTicket,
        Management
    }

    /// <summary>
    /// RequestType values for ServiceRequest and ServiceResponse, kept apart from CardRequestType
    /// even though both contain AbortRequest.
    /// </summary>
    public enum ServiceRequestRequestType
    {
        StartMenu,
        Reconciliation,
        GetCardCircuits,
        AbortRequest,
        GetStatus
    }
}
