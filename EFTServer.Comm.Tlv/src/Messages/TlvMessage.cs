using System;
using System.Collections.Generic;
using System.Linq;
using EFTServer.Comm.Tlv.Messages.Groups;

namespace EFTServer.Comm.Tlv.Messages
{
   /// <summary>
   /// A TLV message implements the main structure for encoding TLV messages.
   /// </summary>
   /// <typeparam name="T">Type of the message body.</typeparam>
   [TlvGroup(Tag.Group_Root, Requirement.Mandatory)]
   public class TlvMessage<T> : ITlvMessage
      where T : ITlvBody
   {
      /// <summary>
      /// The header, body and footer are all mandatory groups, so a message with any of them null
      /// does not satisfy its own declared layout.
      /// </summary>
      [TlvGroup(Tag.Group_Header, Requirement.Mandatory)]
      public TlvHeader Header { get; set; }

      /// <summary>
      /// The body type is chosen by the generic argument; the same header and footer wrap every
      /// request and response class below.
      /// </summary>
      [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
      public T Body { get; set; }

      [TlvGroup(Tag.Group_Footer, Requirement.Mandatory)]
      public TlvFooter Footer { get; set; }

      public override string ToString()
      {
         // Each part is formatted through its own ToString, so a null part prints as an empty
         // value rather than throwing.
         return $"TlvMessage(Header={Header}, Body={Body}, Footer={Footer})";
      }
   }

   public static class TlvMessage
   {
      /// <summary>
      /// Wraps a body in the TlvMessage of its type, with the header given and a new footer.
      /// </summary>
      public static ITlvMessage Create(TlvHeader header, ITlvBody body)
      {
         var message = (ITlvMessage) Activator.CreateInstance(typeof(TlvMessage<>).MakeGenericType(body.GetType()));
         message.Header = header;
         message.Footer = new TlvFooter();
         message.GetType().GetProperty(nameof(TlvMessage<ITlvBody>.Body)).SetValue(message, body);
         return message;
      }
   }

   [TlvGroup(Tag.Group_Header, Requirement.Mandatory)]
   public class TlvHeader
   {
      /// <summary>
      /// ProtocolID and MessageType are BCD encoded, while SequenceNumber below is hex encoded, so
      /// the same digits give different bytes on the wire.
      /// </summary>
      [TlvBCDNumber(Tag.ProtocolId, bitLength: 8, requirement: Requirement.Mandatory)]
      public uint ProtocolID { get; set; }

      [TlvBCDNumber(Tag.MessageType, bitLength: 8, requirement: Requirement.Mandatory)]
      public MessageType MessageType { get; set; }

      [TlvASCIIString(Tag.TerminalId, maxLength: 16, requirement: Requirement.Mandatory)]
      public string TerminalId { get; set; }

      [TlvASCIIString(Tag.EcrId, maxLength: 16, requirement: Requirement.Mandatory)]
      public string EcrId { get; set; }

      /// <summary>
      /// SequenceNumber is a ushort, so values run from 0 to 65535.
      /// </summary>
      [TlvHexNumber(Tag.SequenceNumber, bitLength: 4, requirement: Requirement.Mandatory)]
      public ushort SequenceNumber { get; set; }

      /// <summary>
      /// Optional group; it may be left null.
      /// </summary>
      [TlvGroup(Tag.Group_EncryptionParameters, requirement: Requirement.Optional)]
      public EncryptionParameters EncryptionParameters { get; set; }

      public override string ToString()
      {
         return $"TlvHeader(ProtocolID={ProtocolID}, MessageType={MessageType}, TerminalId={TerminalId}, EcrId={EcrId}, " +
                $"SequenceNumber={SequenceNumber}, EncryptionParameters={EncryptionParameters})";
      }
   }


   [TlvGroup(Tag.Group_Footer, Requirement.Mandatory)]
   public class TlvFooter
   {
      /// <summary>
      /// The MDC may hold at most 128 bits of bytes.
      /// </summary>
      [TlvBytes(Tag.Mdc, maxBits: 128, requirement: Requirement.Mandatory)]
      public byte[] MDC { get; set; }

      public TlvFooter()
      {
         // Starts as an empty array rather than null, so a new footer always has a mandatory MDC
         // value present.
         MDC = new byte[0];
      }

      public override string ToString()
      {
         // Formatting a byte array this way prints its type name, not its contents.
         return $"TlvFooter(MDC={MDC})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmAuthenticateRequest : ITlvBody
   {
      /// <summary>
      /// Optional, so TmKey may be null; it holds at most 100 bits.
      /// </summary>
      [TlvBytes(Tag.TmKey, maxBits: 100, requirement: Requirement.Optional)]
      public byte[] TmKey { get; set; }

      public override string ToString()
      {
         return $"TmAuthenticateRequest(TmKey={TmKey})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmAuthenticateResponse : ITlvBody
   {
      /// <summary>
      /// Marked optional here, while the totals, transaction and version responses mark ResultCode
      /// as mandatory.
      /// </summary>
      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Optional)]
      public ResultCode ResultCode { get; set; }

      public override string ToString()
      {
         return $"TmAuthenticateResponse(ResultCode={ResultCode})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmReadCardDataRequest : ITlvBody
   {
      /// <summary>
      /// TmAddress and TmDataSize are both optional and share the same 16 bit hex width.
      /// </summary>
      [TlvHexNumber(Tag.TmAddress, bitLength: 16, requirement: Requirement.Optional)]
      public uint TmAddress { get; set; }

      [TlvHexNumber(Tag.TmDataSize, bitLength: 16, requirement: Requirement.Optional)]
      public uint TmDataSize { get; set; }

      public override string ToString()
      {
         return $"TmReadCardDataRequest(TmAddress={TmAddress}, TmDataSize={TmDataSize})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmReadCardDataResponse : ITlvBody
   {
      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Optional)]
      public ResultCode ResultCode { get; set; }

      /// <summary>
      /// TmData comes back as ASCII text of at most 100 characters, not as raw bytes.
      /// </summary>
      [TlvASCIIString(Tag.TmData, maxLength: 100, requirement: Requirement.Optional)]
      public string TmData { get; set; }

      public override string ToString()
      {
         return $"TmReadCardDataResponse(ResultCode={ResultCode}, TmData={TmData})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmsSessionRequest : ITlvBody
   {
      /// <summary>
      /// This body carries no fields; only the header identifies the request.
      /// </summary>
      public override string ToString()
      {
         return "TmsSessionRequest()";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmsSessionResponse: ITlvBody
   {
      /// <summary>
      /// Like the request, this body has no fields.
      /// </summary>
      public override string ToString()
      {
         return "TmsSessionResponse()";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmTransparentModeRequest : ITlvBody
   {
      /// <summary>
      /// TmTransparentMode is mandatory in the request but optional in the response.
      /// </summary>
      [TlvHexNumber(Tag.TmTransparentMode, bitLength: 1, requirement: Requirement.Mandatory)]
      public uint TmTransparentMode { get; set; }

      /// <summary>
      /// Optional nested group; it uses the same fields as TmUiControlRequest.
      /// </summary>
      [TlvGroup(Tag.Group_TmUiControl, requirement: Requirement.Optional)]
      public TmUiControl TmUiControl { get; set; }

      /// <summary>
      /// When this optional field is left out, TmCardDetectionTimeout stays at 0.
      /// </summary>
      [TlvHexNumber(Tag.TmCardDetectionTimeout, bitLength: 16, requirement: Requirement.Optional)]
      public ushort TmCardDetectionTimeout { get; set; }

      public override string ToString()
      {
         return $"TmTransparentModeRequest(TmTransparentMode={TmTransparentMode}, " +
                $"TmUiControl={TmUiControl}, TmCardDetectionTimeout={TmCardDetectionTimeout})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmTransparentModeResponse : ITlvBody
   {
      [TlvHexNumber(Tag.TmTransparentMode, bitLength: 1, requirement: Requirement.Optional)]
      public uint TmTransparentMode { get; set; }

      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Optional)]
      public ResultCode ResultCode { get; set; }

      /// <summary>
      /// Declared as bytes on the wire but held as a string property.
      /// </summary>
      [TlvBytes(Tag.TmCardUid, maxBits: 16, requirement: Requirement.Optional)]
      public string TmCardUid { get; set; }

      public override string ToString()
      {
         return $"TmTransparentModeResponse(TmTransparentMode={TmTransparentMode}, " +
                $"ResultCode={ResultCode}, TmCardUid={TmCardUid})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmUiControl
   {
      [TlvASCIIString(Tag.TmDisplayText, maxLength: 32, requirement: Requirement.Optional)]
      public string TmDisplayText { get; set; }

      [TlvHexNumber(Tag.TmBeepType, bitLength: 8, requirement: Requirement.Optional)]
      public TmBeepType TmBeepType { get; set; }

      /// <summary>
      /// Passes the bit length by position, with the same value of 8 used by TmBeepType.
      /// </summary>
      [TlvHexNumber(Tag.TmLedControl, 8, requirement: Requirement.Optional)]
      public TmLedControl TmLedControl { get; set; }

      public override string ToString()
      {
         return $"TmUiControl(TmDisplayText={TmDisplayText}, TmBeepType={TmBeepType}, TmLedControl={TmLedControl})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmUiControlRequest : ITlvBody
   {
      [TlvASCIIString(Tag.TmDisplayText, maxLength: 32, requirement: Requirement.Optional)]
      public string TmDisplayText { get; set; }

      [TlvHexNumber(Tag.TmBeepType, bitLength: 8, requirement: Requirement.Optional)]
      public TmBeepType TmBeepType { get; set; }

      [TlvHexNumber(Tag.TmLedControl, 8, requirement: Requirement.Optional)]
      public TmLedControl TmLedControl { get; set; }

      public override string ToString()
      {
         return $"TmUiControlRequest(TmDisplayText={TmDisplayText}, TmBeepType={TmBeepType}, TmLedControl={TmLedControl})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TmUiControlResponse : ITlvBody
   {
      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Optional)]
      public ResultCode ResultCode { get; set; }

      public override string ToString()
      {
         return $"TmUiControlResponse(ResultCode={ResultCode})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TotalsRequest : ITlvBody
   {
      /// <summary>
      /// TotalsType is BCD encoded with bit length 2.
      /// </summary>
      [TlvBCDNumber(Tag.TotalsType, bitLength: 2, requirement: Requirement.Mandatory)]
      public TotalsType TotalsType { get; set; }

      [TlvASCIIString(Tag.ProgressReportLanguage, maxLength: 2, requirement: Requirement.Optional)]
      public string ProgressReportLanguage { get; set; }

      /// <summary>
      /// PrintData is mandatory, so a totals request needs a PrintData instance.
      /// </summary>
      [TlvGroup(Tag.Group_PrintData, requirement: Requirement.Mandatory)]
      public PrintData PrintData { get; set; }

      public override string ToString()
      {
         return $"TotalsRequest(TotalsType={TotalsType}, ProgressReportLanguage={ProgressReportLanguage}, PrintData={PrintData})";
      }
   }

   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TotalsResponse : ITlvBody
   {
      /// <summary>
      /// TerminalState is a bit field of 2 * 8 = 16 bits.
      /// </summary>
      [TlvBitField(Tag.TerminalState, bitLength: 2 * 8, requirement: Requirement.Mandatory)]
      public TerminalState TerminalState { get; set; }

      [TlvBCDNumber(Tag.TotalsType, bitLength: 2, requirement: Requirement.Optional)]
      public TotalsType TotalsType { get; set; }

      /// <summary>
      /// The ticket group may repeat, so it maps to a list; the list stays null when no tickets are
      /// present.
      /// </summary>
      [TlvGroup(Tag.Group_TicketData, requirement: Requirement.Optional)]
      public List<TicketData> TicketData { get; set; }

      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Mandatory)]
      public ResultCode ResultCode { get; set; }

      public override string ToString()
      {
         string delimiter = ",";
         // TicketData is optional and may be null, so a missing list prints as empty instead of
         // throwing.
         IEnumerable<string> ticketDatasStrings = TicketData?.Select(ticket => ticket.ToString());
         if (ticketDatasStrings == null) { ticketDatasStrings = Enumerable.Empty<string>(); }
         string ticketDatas = String.Join(delimiter, ticketDatasStrings);

         return $"TotalsResponse(TerminalState={TerminalState}, TotalsType={TotalsType}, TicketData={ticketDatas}, ResultCode={ResultCode})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TransactionRequest : ITlvBody
   {
      /// <summary>
      /// TransactionID is a ulong; the same tag and width are echoed back in TransactionResponse.
      /// </summary>
      [TlvHexNumber(Tag.TransactionId, bitLength: 16, requirement: Requirement.Mandatory)]
      public ulong TransactionID { get; set; }

      [TlvGroup(Tag.Group_TransactionData, requirement: Requirement.Mandatory)]
      public TransactionData TransactionData { get; set; }

      [TlvGroup(Tag.Group_PrintData, requirement: Requirement.Mandatory)]
      public PrintData PrintData { get; set; }

      public override string ToString()
      {
         return $"TransactionRequest(TransactionID={TransactionID}, TransactionData={TransactionData}, PrintData={PrintData})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class TransactionResponse : ITlvBody
   {
      /// <summary>
      /// Echoed: the terminal returns the request's TransactionID here, which lets a response be
      /// matched to its request.
      /// </summary>
      [TlvHexNumber(Tag.TransactionId, bitLength: 16, requirement: Requirement.Echoed)]
      public ulong TransactionID { get; set; }

      [TlvBitField(Tag.TerminalState, bitLength: 2 * 8, requirement: Requirement.Mandatory)]
      public TerminalState TerminalState { get; set; }

      [TlvHexNumber(Tag.TransactionResult, bitLength: 2, requirement: Requirement.Mandatory)]
      public TransactionResult TransactionResult { get; set; }

      /// <summary>
      /// Nullable, so a missing card brand stays distinct from any enum value.
      /// </summary>
      [TlvBCDNumber(Tag.CardBrandIdentifier, bitLength: 4, requirement: Requirement.Optional)]
      public CardBrandIdentifier? CardBrandIdentifier { get; set; }

      [TlvGroup(Tag.Group_TicketData, requirement: Requirement.Optional)]
      public List<TicketData> TicketData { get; set; }

      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Mandatory)]
      public ResultCode ResultCode { get; set; }

      public override string ToString()
      {
         string delimiter = ",";
         // The same null handling as TotalsResponse, because TicketData is optional here too.
         IEnumerable<string> ticketDatasStrings = TicketData?.Select(ticket => ticket.ToString());
         if (ticketDatasStrings == null) { ticketDatasStrings = Enumerable.Empty<string>(); }
         string ticketDatas = String.Join(delimiter, ticketDatasStrings);

         return $"TransactionResponse(TransactionID={TransactionID}, TerminalState={TerminalState}, TransactionResult={TransactionResult}, " +
                $"CardBrandIdentifier={CardBrandIdentifier}, TicketData={ticketDatas}, ResultCode={ResultCode})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class VersionInformationRequest : ITlvBody
   {
      [TlvHexNumber(Tag.ApplicationId, bitLength: 2, requirement: Requirement.Mandatory)]
      public ApplicationId ApplicationId { get; set; }

      public override string ToString()
      {
         return $"VersionInformationRequest(ApplicationId={ApplicationId})";
      }
   }

   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class VersionInformationResponse : ITlvBody
   {
      /// <summary>
      /// Echoes the ApplicationId that was sent in the request.
      /// </summary>
      [TlvHexNumber(Tag.ApplicationId, bitLength: 2, requirement: Requirement.Echoed)]
      public ApplicationId ApplicationId { get; set; }

      [TlvASCIIString(Tag.LogicalId, maxLength: 16, requirement: Requirement.Mandatory)]
      public string TerminalLogicalId { get; set; }

      [TlvASCIIString(Tag.SerialNumber, maxLength: 32, requirement: Requirement.Mandatory)]
      public string TerminalSerialNumber { get; set; }

      [TlvBCDNumber(Tag.VersionNumber, bitLength: 8, requirement: Requirement.Mandatory)]
      public uint VersionNumber { get; set; }

      [TlvASCIIString(Tag.VersionString, maxLength: 64, requirement: Requirement.Mandatory)]
      public string VersionString { get; set; }

      [TlvGroup(Tag.Group_ExtraInformation, requirement: Requirement.Optional)]
      public List<ExtraInformation> ExtraInformation { get; set; }

      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Mandatory)]
      public ResultCode ResultCode { get; set; }

      public override string ToString()
      {
         string delimiter = ",";
         // The optional extras list may be null; it prints as empty in that case.
         IEnumerable<string> extrasInfoStrings = ExtraInformation?.Select(info => info.ToString());
         if (extrasInfoStrings == null) { extrasInfoStrings = Enumerable.Empty<string>(); }
         string extrasInfo = String.Join(delimiter, extrasInfoStrings);

         return $"VersionInformationResponse(ApplicationId={ApplicationId}, TerminalLogicalId={TerminalLogicalId}, " +
                $"TerminalSerialNumber={TerminalSerialNumber}, VersionNumber={VersionNumber}, VersionString={VersionString}, ExtraInformation={extrasInfo}, " +
                $"ResultCode={ResultCode})";
      }
   }


   /// <summary>
   /// The terminal's first message on a new connection: who it is and its keep-alive interval.
   /// </summary>
   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class HelloRequest : ITlvBody
   {
      [TlvASCIIString(Tag.LogicalId, maxLength: 16, requirement: Requirement.Mandatory)]
      public string LogicalId { get; set; }

      [TlvASCIIString(Tag.SerialNumber, maxLength: 32, requirement: Requirement.Mandatory)]
      public string SerialNumber { get; set; }

      [TlvGroup(Tag.Group_ConnectionParameters, requirement: Requirement.Optional)]
      public ConnectionParameters ConnectionParameters { get; set; }

      public override string ToString()
      {
         return $"HelloRequest(LogicalId={LogicalId}, SerialNumber={SerialNumber}, ConnectionParameters={ConnectionParameters})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class HelloResponse : ITlvBody
   {
      public override string ToString()
      {
         return "HelloResponse()";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class ByeRequest : ITlvBody
   {
      [TlvHexNumber(Tag.ByeReason, bitLength: 4, requirement: Requirement.Mandatory)]
      public ByeReason ByeReason { get; set; }

      public override string ToString()
      {
         return $"ByeRequest(ByeReason={ByeReason})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class ByeResponse : ITlvBody
   {
      public override string ToString()
      {
         return "ByeResponse()";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class CancelRequest : ITlvBody
   {
      [TlvHexNumber(Tag.CancelReason, bitLength: 4, requirement: Requirement.Mandatory)]
      public CancelReason CancelReason { get; set; }

      public override string ToString()
      {
         return $"CancelRequest(CancelReason={CancelReason})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class CancelResponse : ITlvBody
   {
      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Mandatory)]
      public ResultCode ResultCode { get; set; }

      public override string ToString()
      {
         return $"CancelResponse(ResultCode={ResultCode})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class IntermediateResultRequest : ITlvBody
   {
      public override string ToString()
      {
         return "IntermediateResultRequest()";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class IntermediateResultResponse : ITlvBody
   {
      [TlvBCDNumber(Tag.Amount, bitLength: 8, requirement: Requirement.Mandatory)]
      public uint Amount { get; set; }

      [TlvHexNumber(Tag.TransactionResult, bitLength: 2, requirement: Requirement.Mandatory)]
      public TransactionResult TransactionResult { get; set; }

      public override string ToString()
      {
         return $"IntermediateResultResponse(Amount={Amount}, TransactionResult={TransactionResult})";
      }
   }


   /// <summary>
   /// Progress the terminal reports while a transaction runs, with the text it shows.
   /// </summary>
   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class InformationReport : ITlvBody
   {
      [TlvHexNumber(Tag.TransactionStage, bitLength: 4, requirement: Requirement.Optional)]
      public TransactionStage TransactionStage { get; set; }

      [TlvASCIIString(Tag.StageMessage, maxLength: 64, requirement: Requirement.Optional)]
      public string StageMessage { get; set; }

      public override string ToString()
      {
         return $"InformationReport(TransactionStage={TransactionStage}, StageMessage={StageMessage})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class LastTransactionStatusRequest : ITlvBody
   {
      [TlvHexNumber(Tag.TransactionId, bitLength: 16, requirement: Requirement.Optional)]
      public ulong? TransactionID { get; set; }

      public override string ToString()
      {
         return $"LastTransactionStatusRequest(TransactionID={TransactionID})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class LastTransactionStatusResponse : ITlvBody
   {
      [TlvGroup(Tag.Group_TransactionInformation, requirement: Requirement.Optional)]
      public TransactionInformation TransactionInformation { get; set; }

      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Mandatory)]
      public ResultCode ResultCode { get; set; }

      public override string ToString()
      {
         return $"LastTransactionStatusResponse(TransactionInformation={TransactionInformation}, ResultCode={ResultCode})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class LastTransactionTicketRequest : ITlvBody
   {
      [TlvHexNumber(Tag.TransactionId, bitLength: 16, requirement: Requirement.Optional)]
      public ulong? TransactionID { get; set; }

      [TlvGroup(Tag.Group_PrintData, requirement: Requirement.Mandatory)]
      public PrintData PrintData { get; set; }

      public override string ToString()
      {
         return $"LastTransactionTicketRequest(TransactionID={TransactionID}, PrintData={PrintData})";
      }
   }


   [TlvGroup(Tag.Group_Body, Requirement.Mandatory)]
   public class LastTransactionTicketResponse : ITlvBody
   {
      [TlvGroup(Tag.Group_TicketData, requirement: Requirement.Optional)]
      public List<TicketData> TicketData { get; set; }

      [TlvHexNumber(Tag.ResultCode, bitLength: 4, requirement: Requirement.Mandatory)]
      public ResultCode ResultCode { get; set; }

      public override string ToString()
      {
         return $"LastTransactionTicketResponse(TicketData={TicketData?.Count}, ResultCode={ResultCode})";
      }
   }
}
