using System;

namespace EFTServer.Comm.Tlv.Messages.Groups
{
   [TlvGroup(Tag.Group_TransactionInformation, requirement: Requirement.Optional)]
   public class TransactionInformation
   {
      /// <summary>
      /// Amount of the transaction, in the smallest denomination of the currency (i.E. cents).
      /// </summary>
      [TlvBCDNumber(Tag.Amount, bitLength: 8, requirement: Requirement.Mandatory)]
      public uint Amount { get; set; }


      /// <summary>
      /// Numeric code assigned to the currency of the transaction. Default: Currency code of the default acquirer.
      /// </summary>
      [TlvBCDNumber(Tag.CurrencyCode, bitLength: 4, requirement: Requirement.Mandatory)]
      public CurrencyCode CurrencyCode { get; set; }

      /// <summary>
      /// Decimal places of the currency. Default: Currency exponent of the default acquirer.
      /// </summary>
      [TlvBCDNumber(Tag.CurrencyExponent, bitLength: 2, requirement: Requirement.Mandatory)]
      public ushort CurrencyExponent { get; set; }

      /// <summary>
      /// A merchant transaction reference can be transferred in a transaction request. The terminal will echo
      /// this value in the transaction response. This value can be used by the POS software to link the transaction request command
      /// with the transaction response command.
      /// </summary>
      [TlvASCIIString(Tag.MerchantTransactionReference, maxLength: 16, requirement: Requirement.Optional)]
      public string MerchantTransactionReference { get; set; }

      /// <summary>
      /// Uses bit length 4, while TransactionResponse encodes TransactionResult with 2.
      /// </summary>
      [TlvHexNumber(Tag.TransactionResult, bitLength: 4, requirement: Requirement.Mandatory)]
      public TransactionResult TransactionResult { get; set; }

      [TlvDateTime(Tag.TransactionDateTime, requirement: Requirement.Mandatory)]
      public DateTime TransactionDateTime { get; set; }

      public override string ToString()
      {
         // TransactionResult is not part of this text.
         return $"TransactionInformation(Amount={Amount},CurrencyCode={CurrencyCode},CurrencyExponent={CurrencyExponent},MerchantTransactionReference={MerchantTransactionReference}," +
            $"TransactionDateTime={TransactionDateTime})";
      }
   }
}
