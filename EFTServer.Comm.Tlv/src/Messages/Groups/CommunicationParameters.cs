namespace EFTServer.Comm.Tlv.Messages.Groups
{
   /// <summary>
   /// Future Use: Defines the connection between host and terminal. Includes communication parameters
   /// </summary>
   [TlvGroup(Tag.Group_CommunicationParameters, Requirement.Optional)]
   public class CommunicationParameters
   {
      /// <summary>
      /// This group defines no fields yet, so it encodes as an empty group.
      /// </summary>
      public override string ToString()
      {
         return $"CommunicationParameters()";
      }
   }
}
