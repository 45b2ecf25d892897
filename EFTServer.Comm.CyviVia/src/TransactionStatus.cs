/*
 * Maps the transaction status strings exchanged as JSON to enum members and back through
 * Newtonsoft's StringEnumConverter, which uses each EnumMember value as the text and falls back to
 * the member name where none is given.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace EFTServer.Comm.CyviVia
{
    /// <summary>
    /// With the converter on the enum itself, every property of this type is written and read as
    /// text rather than as the underlying integer, and no per-property attribute is needed.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TransactionStatus
    {
        /// <summary>
        /// This member has no EnumMember attribute, so it is written as "Undefined"; as the first
        /// member it has value 0, so a status that is never assigned reads as Undefined.
        /// </summary>
        Undefined,
        [EnumMember(Value = "AMOUNT_EXCEEDED")]
        AmountExceeded,
        [EnumMember(Value = "AUTHORIZATION_FAILURE")]
        AuthorizationFailure,
        [EnumMember(Value = "AUTHORIZATION_TIMEOUT")]
        AuthorizationTimeout,
        [EnumMember(Value = "BATCH_PROCESSING_FAILED")]
        BatchProcessingFailed,
        [EnumMember(Value = "NOT_PAIRED")]
        NotPaired,
        [EnumMember(Value = "CARD_BLOCKED")]
        CardBlocked,
        [EnumMember(Value = "CARD_INVALID")]
        CardInvalid,
        [EnumMember(Value = "INSUFFICIENT_FUNDS")]
        InsufficientFunds,
        [EnumMember(Value = "ABORTED")]
        Aborted,
        [EnumMember(Value = "FAILED")]
        Failed,
        [EnumMember(Value = "SUCCESS")]
        Success,
        [EnumMember(Value = "AUTHORIZATION_ERROR")]
        AuthorizationError,
        [EnumMember(Value = "AUTHORIZATION_OK")]
        AuthorizationOk,
        [EnumMember(Value = "CANCELED")]
        Canceled,
        [EnumMember(Value = "CLEARANCE_ERROR")]
        ClearanceError,
        [EnumMember(Value = "CLEARANCE_OK")]
        ClearanceOk,
        [EnumMember(Value = "DECLINED_BY_CARD")]
        DeclinedByCard,
        [EnumMember(Value = "FINISHED")]
        Finished,
        [EnumMember(Value = "INITIAL")]
        Initial,
        [EnumMember(Value = "PAYMENT_APPLICATION_SELECTED")]
        PaymentApplicationSelected,
        /// <summary>
        /// The JSON text comes from the EnumMember value, not the member name, so the member can be
        /// renamed without changing the wire format, while the value string must stay exactly as it
        /// is.
        /// </summary>
        [EnumMember(Value = "SCHEDULED_FOR_CLEARANCE")]
        SheduledForClearance,
        [EnumMember(Value = "TERMINAL_ERROR")]
        TerminalError,
        [EnumMember(Value = "UNKNOWN")]
        Unknown,
        [EnumMember(Value = "WAITING_FOR_CLEARANCE")]
        WaitingForClearance,
        [EnumMember(Value = "PIN_INCORRECT_LAST_ATTEMP")]
        PinIncorrectLastAttemp,
        [EnumMember(Value = "PIN_INCORRECT_RETRY")]
        PinIncorrectRetry,
        [EnumMember(Value = "PRINTER_BUSY")]
        PrinterBusy,
        [EnumMember(Value = "PRINTER_ERROR")]
        PrinterError,
        [EnumMember(Value = "PRINTER_NOT_PRESENT")]
        PrinterNotPresent,
        [EnumMember(Value = "PRINTER_OUT_OF_PAPER")]
        PrinterOutOfPaper,
        [EnumMember(Value = "SYSTEM_ERROR")]
        SystemError,
        [EnumMember(Value = "TRANSACTION_NOT_FOUND")]
        TransactionNotFound,
        [EnumMember(Value = "UNKNOWN_DEVICE")]
        UnknownDevice,
        /// <summary>
        /// Unlike the members above, these three carry values identical to their PascalCase names,
        /// so their wire text is not upper snake case.
        /// </summary>
        [EnumMember(Value = "ManuallyApproved")]
        ManuallyApproved,
        [EnumMember(Value = "ManuallyDisapproved")]
        ManuallyDisapproved,
        [EnumMember(Value = "PressGreenToStart")]
        PressGreenToStart,

        // Set by the terminal, never sent by the service.
        TransactionCallFailed,
        NotExecutedOnPaymentServer,
        Disconnected,
        InConsistentV1Response,
    }
}
