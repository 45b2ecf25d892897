using EFTServer.Comm.Tlv;
using System.Collections.Generic;

namespace EFTServer.Comm.Tlv.Messages.Groups
{
   /// <summary>
   /// Defines the encryption type identifier and initialization vector. 
   /// The Security scheme List contains a list of 1 or more encryption type identifiers.
   /// </summary>
   [TlvGroup(Tag.Group_EncryptionParameters, Requirement.Optional)]
   public class EncryptionParameters
   {
      /// <summary>
      /// No fields are mapped yet, so the security scheme list described above is not encoded.
      /// </summary>
      public override string ToString()
      {
         return $"EncryptionParameters()";
      }
   }
}
