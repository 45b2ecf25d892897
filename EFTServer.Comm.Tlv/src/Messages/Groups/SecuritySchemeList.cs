namespace EFTServer.Comm.Tlv.Messages.Groups
{
   /// <summary>
   /// A scheme identifier is an 8 byte binary number identifying the specific encryption scheme.
   /// It is the encryptor’s responsibility to guarantee the uniqueness of the scheme identifier.
   /// In the unfortunate event that two instances of the same encryption type share an identifier,
   /// a correction must be issued that changes the identifier.
   /// </summary>
   [TlvGroup(Tag.Group_SecuritySchemeList, Requirement.Mandatory)]
   public class SecuritySchemeList
   {
      /// <summary>
      /// The summary says 8 bytes, but this field is limited to maxBits 8.
      /// </summary>
      [TlvBytes(Tag.SecuritySchemeIdentifier, maxBits: 8, requirement: Requirement.Mandatory)]
      public byte[] SecuritySchemeIdentifier { get; set; }

      public override string ToString()
      {
         // Shows only the array length, not the bytes; it throws when the identifier is null.
         return $"SecuritySchemeList(SecuritySchemeIdentifier=byte[{SecuritySchemeIdentifier.Length}])";
      }
   }
}
