namespace EFTServer.Comm.Tlv.Messages.Groups
{
   /// <summary>
   /// An acquirer is a representation of the entity that acquires card transactions at
   /// a POS terminal. This entity could be the same as the card issuer.
   /// </summary>
   [TlvGroup(Tag.Group_AcquirerList, Requirement.Mandatory)]
   public class Acquirer
   {
      /// <summary>
      /// Unique identifier of an acquirer assigned by the peripheral device (e.g. toolbox).
      /// </summary>
      [TlvBCDNumber(Tag.AcquirerIdentifier, bitLength: 8, requirement: Requirement.Mandatory)]
      public int AcquirerIdentifier { get; set; }

      /// <summary>
      /// The label holds at most 16 ASCII characters.
      /// </summary>
      [TlvASCIIString(Tag.AcquirerLabelName, maxLength: 16, requirement: Requirement.Mandatory)]
      public string AcquirerLabelname { get; set; }

      public override string ToString()
      {
         return $"Acquirer(AcquirerIdentifier={AcquirerIdentifier}, AcquirerLabelname={AcquirerLabelname})";
      }
   }
}
