using System;

namespace EFTServer.Comm.Tlv.Messages.Groups
{
   [TlvGroup(Tag.Group_TransactionData, requirement: Requirement.Mandatory)]
   public class TransactionData
   {
      /// <summary>
      /// Amount of the transaction, in the smallest denomination of the currency (i.E. cents).
      /// </summary>
      [TlvBCDNumber(Tag.Amount, bitLength: 8, requirement: Requirement.Mandatory)]
      public uint Amount { get; set; }

      /// <summary>
      /// Numeric code assigned to the currency of the transaction. Default: Currency code of the default acquirer.
      /// </summary>
      [TlvBCDNumber(Tag.CurrencyCode, bitLength: 4, requirement: Requirement.Optional)]
      public CurrencyCode? CurrencyCode { get; set; }

      /// <summary>
      /// Decimal places of the currency. Default: Currency exponent of the default acquirer.
      /// </summary>
      [TlvBCDNumber(Tag.CurrencyExponent, bitLength: 2, requirement: Requirement.Optional)]
      public ushort? CurrencyExponent { get; set; }

      /// <summary>
      /// Language of the prompts shown on the terminal. (e.g “EN”, “FR”, “GB”). Default: The acquirer’s default.
      /// </summary>
      [TlvASCIIString(Tag.CardholderLanguage, maxLength: 2, requirement: Requirement.Optional)]
      public string CardholderLanguage { get; set; }

      /// <summary>
      /// Two character language code, the same kind of value as CardholderLanguage.
      /// </summary>
      [TlvASCIIString(Tag.ProgressReportLanguage, maxLength: 2, requirement: Requirement.Optional)]
      public string ProgressReportLanguage { get; set; }

      [TlvHexNumber(Tag.TransactionType, bitLength: 2, requirement: Requirement.Optional)]
      public TransactionType? TransactionType { get; set; }

      /// <summary>
      /// A merchant transaction reference can be transferred in a transaction request. The terminal will echo
      /// this value in the transaction response. This value can be used by the POS software to link the transaction request command
      /// with the transaction response command.
      /// </summary>
      [TlvASCIIString(Tag.MerchantTransactionReference, maxLength: 16, requirement: Requirement.Optional)]
      public string MerchantTransactionReference { get; set; }

      /// <summary>
      /// Defines if intermediate results should be sent.
      /// </summary>
      [TlvHexNumber(Tag.IntermediateResultMode, bitLength: 2, requirement: Requirement.Optional)]
      public IntermediateResultMode? IntermediateResultMode { get; set; }

      /// <summary>
      /// Can be used to transmit a 6 digit numeric authorisation code e.g. for authorisation PreAuthorisation , ForceBooking.
      /// </summary>
      [TlvASCIIString(Tag.AuthorisationCode, maxLength: 6, requirement: Requirement.Optional)]
      public string AuthorisationCode { get; set; }

      /// <summary>
      /// This token is required in certain transaction types where the transaction is divided into several
      /// operations (e.g. ReversalOrRefund). It typically consists of the concatenation of: AcquirerIdentifier, TransactionCount,
      /// TransactionType and IssuerParameter. Note that not all fields are required in every situation
      /// </summary>
      [TlvASCIIString(Tag.Token, maxLength: 19, requirement: Requirement.Optional)]
      public string Token { get; set; }

      public override string ToString()
      {
         return $"TransactionData(Amount={Amount},CurrencyCode={CurrencyCode},CurrencyExponent={CurrencyExponent},CardholderLanguage={CardholderLanguage}," +
            $"ProgressReportLanguage={ProgressReportLanguage}," +
            $"TransactionType={TransactionType},MerchantTransactionReference={MerchantTransactionReference},IntermediateResultMode={IntermediateResultMode}," +
            $"AuthorisationCode={AuthorisationCode},Token={Token})";
      }
   }
}
