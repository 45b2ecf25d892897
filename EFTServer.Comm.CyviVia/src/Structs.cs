/*
 * Defines the JSON message types exchanged with the EFT server and the two envelope classes that
 * carry them. An outgoing message, one of the IEcrMessage types, is wrapped in
 * EcrMessageContainer, whose constructor fills only the property matching its runtime type, so the
 * envelope's JSON names which message it holds. Incoming JSON is read into EcrWsMessageContainer,
 * and GetMessage then picks out the message that was present. Request types start their timeout at
 * -1, matching their DefaultValue attributes, while the reply types keep plain property defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel;

namespace EFTServer.Comm.CyviVia
{
    // Container for the messages received/sent from/to the EFT server
    public class EcrMessageContainer
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="message"></param>
        public EcrMessageContainer(IEcrMessage message)
        {
            // Each 'as' cast yields null unless the message is that class or derives from it;
            // since none of these six classes derives from another, a message of one of them fills
            // exactly one property. For example, passing a DisconnectMessage sets
            // DisconnectMessage and leaves the other five null. A null message, or an IEcrMessage
            // of any other class, leaves all six null.
            ConnectRequestMessage = message as ConnectRequestMessage;
            TransactionStartMessage = message as TransactionStartMessage;
            PrintResultMessage = message as PrintResultMessage;
            DisconnectMessage = message as DisconnectMessage;
            PrintRequestMessage = message as PrintRequestMessage;
            PrintFinancialStatisticsRequestMessage = message as PrintFinancialStatisticsRequestMessage;
        }

        /// <summary>
        /// DefaultValue(null) on each property lets a serializer configured to ignore default
        /// values leave the unset envelopes out of the JSON, so only the held message appears.
        /// </summary>
        [JsonProperty("connectRequestMessage"), DefaultValue(null)]
        public ConnectRequestMessage ConnectRequestMessage { get; set; }

        [JsonProperty("transactionStartMessage"), DefaultValue(null)]
        public TransactionStartMessage TransactionStartMessage { get; set; }
        
        [JsonProperty("printResultMessage"), DefaultValue(null)]
        public PrintResultMessage PrintResultMessage { get; set; }
        
        [JsonProperty("disconnectMessage"), DefaultValue(null)]
        public DisconnectMessage DisconnectMessage { get; set; }
        
        [JsonProperty("printRequestMessage"), DefaultValue(null)]
        public PrintRequestMessage PrintRequestMessage { get; set; }

        [JsonProperty("printFinancialStatisticsRequestMessage"), DefaultValue(null)]
        public PrintFinancialStatisticsRequestMessage PrintFinancialStatisticsRequestMessage { get; set; }
    }
    /// <summary>
    /// Envelope for messages coming from the server: deserializing a JSON object sets whichever of
    /// these properties have matching keys and leaves the rest null.
    /// </summary>
    public class EcrWsMessageContainer
    {
        [JsonProperty("timeoutMessage"), DefaultValue(null)]
        public TimeoutMessage TimeoutMessage { get; set; }
        
        [JsonProperty("rejectMessage"), DefaultValue(null)]
        public RejectMessage RejectMessage { get; set; }
        
        [JsonProperty("connectCompleteMessage"), DefaultValue(null)]
        public ConnectCompleteMessage ConnectCompleteMessage { get; set; }
        
        [JsonProperty("transactionUpdateMessage"), DefaultValue(null)]
        public TransactionUpdateMessage TransactionUpdateMessage { get; set; }
        
        [JsonProperty("transactionCompleteMessage"), DefaultValue(null)]
        public TransactionCompleteMessage TransactionCompleteMessage { get; set; }
        
        [JsonProperty("printCommandMessage"), DefaultValue(null)]
        public PrintCommandMessage PrintCommandMessage { get; set; }

        [JsonProperty("printFinancialStatisticsCommandMessage"), DefaultValue(null)]
        public PrintFinancialStatisticsCommandMessage PrintFinancialStatisticsCommandMessage { get; set; }
        
        [JsonProperty("printCompleteMessage"), DefaultValue(null)]
        public PrintCompleteMessage PrintCompleteMessage { get; set; }
        
        [JsonProperty("abortMessage"), DefaultValue(null)]
        public AbortMessage AbortMessage { get; set; }

        /// <summary>
        /// Returns the first non-null property in the order written below, so if a payload carries
        /// several messages the earlier one wins; for example, with both timeoutMessage and
        /// rejectMessage present, the TimeoutMessage is returned.
        /// PrintFinancialStatisticsCommandMessage is checked last, after AbortMessage, rather than
        /// in declaration order. When every property is null the result is null, so callers must
        /// check for it.
        /// </summary>
        public IEcrWsMessage GetMessage()
        {
            // '??' groups from the right, so the cast on AbortMessage, the innermost pair, gives the
            // chain the common type IEcrWsMessage; without it the operands would have unrelated
            // class types and the expression would not compile.
            return TimeoutMessage ?? RejectMessage ?? ConnectCompleteMessage ?? TransactionUpdateMessage ??
                   TransactionCompleteMessage ?? PrintCommandMessage ?? PrintCompleteMessage ?? (IEcrWsMessage) AbortMessage ??
                   PrintFinancialStatisticsCommandMessage;
        }
    }

    public class ConnectRequestMessage : IEcrMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ConnectRequestMessage()
        {
            // Starts at -1, the same value named in the DefaultValue attribute, so a request built
            // in code whose timeout is never set counts as a default and can be left out of the
            // JSON under default-ignoring serializer settings.
            Timeout = -1;
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("timeout"), DefaultValue(-1)]
        public int Timeout { get; set; }
    }
    public class TransactionStartMessage : IEcrMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public TransactionStartMessage()
        {
            Timeout = -1;
        }

        [JsonProperty("timeout"), DefaultValue(-1)]
        public int Timeout { get; set; }
        
        [JsonProperty("type")]
        public TransactionType Type { get; set; }
        
        /// <summary>
        /// The constructor leaves Amount and OrderRef null, so they stay null unless assigned
        /// before the message is serialized.
        /// </summary>
        [JsonProperty("amount")]
        public SimpleAmount Amount { get; set; }
        
        [JsonProperty("orderRef")]
        public string OrderRef { get; set; }
    }
    public class PrintResultMessage : IEcrMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PrintResultMessage()
        {
            // Same -1 starting timeout as the other request types, kept equal to the DefaultValue
            // below.
            Timeout = -1;
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("timeout"), DefaultValue(-1)]
        public int Timeout { get; set; }
        
        [JsonProperty("resultCode")]
        public PrintResultCode ResultCode { get; set; }
        
    }
    public class PrintFinancialStatisticsRequestMessage : IEcrMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PrintFinancialStatisticsRequestMessage()
        {
            Timeout = -1;
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("timeout"), DefaultValue(-1)]
        public int Timeout { get; set; }
    }
    public class PrintRequestMessage : IEcrMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PrintRequestMessage()
        {
            Timeout = -1;
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("timeout"), DefaultValue(-1)]
        public int Timeout { get; set; }

        /// <summary>
        /// The transaction id is carried as a string, the same type used for transactionId in the
        /// update, complete and print command messages.
        /// </summary>
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }
    }
    public class ConnectCompleteMessage : IEcrWsMessage
    {
        [JsonProperty("ecrId")]
        public string EcrId { get; set; }
        
        [JsonProperty("connectResultCode")]
        public ConnectResultCode ConnectResultCode { get; set; }
        
        [JsonProperty("terminalWakeupIPPort")]
        public string TerminalWakeupIpPort { get; set; }
        
        [JsonProperty("terminalWakeUpIPAddress")]
        public string TerminalWakeUpIpAddress { get; set; }
    }
    public class TimeoutMessage : IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public TimeoutMessage()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ecrId"></param>
        /// <param name="reason"></param>
        public TimeoutMessage(string ecrId, string reason)
        {
            // Json.NET uses the public parameterless constructor when one exists, so deserialized
            // timeouts go through the other constructor and get their properties from the JSON
            // keys; this one sets both from arguments when the message is built in code.
            EcrId = ecrId;
            Reason = reason;
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }
    public class RejectMessage : IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public RejectMessage()
        {
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }
    public class TransactionUpdateMessage : IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public TransactionUpdateMessage()
        {
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("status")]
        public TransactionStatus Status { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }
    }
    public class TransactionCompleteMessage : IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public TransactionCompleteMessage()
        {
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        /// <summary>
        /// The result code of a completed transaction is read into the same TransactionStatus type
        /// used for the status of update messages.
        /// </summary>
        [JsonProperty("resultCode")]
        public TransactionStatus ResultCode { get; set; }
        
        /// <summary>
        /// NextAction is plain text, so its values are not checked here; any string in the JSON is
        /// kept as is.
        /// </summary>
        [JsonProperty("nextAction")]
        public string NextAction { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }
    }
    public class PrintFinancialStatisticsCommandMessage : IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PrintFinancialStatisticsCommandMessage()
        {
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("formattedReceipt")]
        public FormattedReceipt FormattedReceipt { get; set; }
    }
    public class FormattedReceipt
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public FormattedReceipt()
        {
        }

        /// <summary>
        /// The constructor does not create this list, so Lines stays null when the JSON has no
        /// lines key; code that prints a receipt must allow for that.
        /// </summary>
        [JsonProperty("lines")]
        public List<string> Lines { get; set; }
    }
    /// <summary>
    /// A receipt as preformatted lines plus separate card and transaction fields. Any key missing
    /// from the JSON leaves its property at the type's default: null for strings and objects, 0 for
    /// the int fields and false for the bools.
    /// </summary>
    public class PrintCommandMessage : IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PrintCommandMessage()
        {
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("formattedReceipt")]
        public FormattedReceipt FormattedReceipt { get; set; }

        [JsonProperty("aidCard")]
        public string AidCard { get; set; }

        [JsonProperty("iinCard")]
        public string IinCard { get; set; }

        [JsonProperty("amount")]
        public Amount Amount { get; set; }

        [JsonProperty("amount1")]
        public Amount Amount1 { get; set; }

        [JsonProperty("appPreferredName")]
        public string AppPreferredName { get; set; }

        [JsonProperty("authorisationCode")]
        public string AuthorisationCode { get; set; }

        [JsonProperty("authorisationResponseCode")]
        public string AuthorisationResponseCode { get; set; }

        [JsonProperty("cardSeqNo")]
        public string CardSeqNo { get; set; }

        [JsonProperty("cryptogram")]
        public string Cryptogram { get; set; }

        [JsonProperty("expDate")]
        public string ExpDate { get; set; }

        [JsonProperty("iin")]
        public string Iin { get; set; }

        [JsonProperty("languagePref")]
        public string LanguagePref { get; set; }

        [JsonProperty("merchantId")]
        public string MerchantId { get; set; }

        [JsonProperty("merchantNameAndLocation")]
        public string MerchantNameAndLocation { get; set; }

        [JsonProperty("orderRef")]
        public string OrderRef { get; set; }

        [JsonProperty("panMasked")]
        public string PanMasked { get; set; }

        [JsonProperty("posEntryMode")]
        public int PosEntryMode { get; set; }

        [JsonProperty("processorName")]
        public string ProcessorName { get; set; }

        [JsonProperty("receiptDuplicate")]
        public bool ReceiptDuplicate { get; set; }

        [JsonProperty("receiptFooter")]
        public string ReceiptFooter { get; set; }

        /// <summary>
        /// SettlementDate is held as an int rather than a date type, so the number in the JSON is
        /// kept unparsed and a missing value reads as 0; TransactionTime, by contrast, is kept as a
        /// string.
        /// </summary>
        [JsonProperty("settlementDate")]
        public int SettlementDate { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("transactionSeq")]
        public int TransactionSeq { get; set; }

        [JsonProperty("transactionStatus")]
        public TransactionStatus TransactionStatus { get; set; }

        /// <summary>
        /// TransactionStatus and TransactionSucceeded are each read from their own key, and nothing
        /// in this class keeps the two consistent.
        /// </summary>
        [JsonProperty("transactionSucceeded")]
        public bool TransactionSucceeded { get; set; }

        [JsonProperty("transactionTime")]
        public string TransactionTime { get; set; }

        [JsonProperty("transactionType")]
        public TransactionType TransactionType { get; set; }

        [JsonProperty("Tvr")]
        public string Tvr { get; set; }
    }
    public class PrintCompleteMessage : IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PrintCompleteMessage()
        {
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("nextAction")]
        public string NextAction { get; set; }

    }
    /// <summary>
    /// The only class here that implements both IEcrMessage and IEcrWsMessage, so a single type
    /// serves in both interfaces; EcrMessageContainer has a property for it.
    /// </summary>
    public class DisconnectMessage : IEcrMessage, IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public DisconnectMessage()
        {
            // Same -1 starting timeout as the request types above, matching the DefaultValue on
            // Timeout.
            Timeout = -1;
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("timeout"), DefaultValue(-1)]
        public int Timeout { get; set; }
    }
    public class AbortMessage : IEcrWsMessage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AbortMessage()
        {
        }

        [JsonProperty("ecrId")]
        public string EcrId { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }
    /// <summary>
    /// Amount value made of whole-number Units, a currency code as text and an exponent; nothing
    /// here validates the code or converts between units and exponent.
    /// </summary>
    public class SimpleAmount
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public SimpleAmount()
        {
            // CurrencyExp starts at 0, matching its DefaultValue, so under default-ignoring
            // settings the currencyExp key can be omitted and the value read back is still 0.
            CurrencyExp = 0;
        }

        [JsonProperty("units")]
        public int Units { get; set; }

        [JsonProperty("currencyCode")]
        public string CurrencyCode { get; set; }
        
        [JsonProperty("currencyExp"), DefaultValue(0)]
        public int CurrencyExp { get; set; }
    }
    /// <summary>
    /// Amount extends SimpleAmount with a DisplayString; its empty constructor still runs the base
    /// constructor first, so CurrencyExp also starts at 0 here. PrintCommandMessage uses this type,
    /// while TransactionStartMessage takes the plain SimpleAmount.
    /// </summary>
    public class Amount : SimpleAmount
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public Amount()
        {
        }

        [JsonProperty("displayString")]
        public string DisplayString { get; set; }
    }
}
