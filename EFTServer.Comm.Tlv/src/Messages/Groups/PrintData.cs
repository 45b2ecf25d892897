namespace EFTServer.Comm.Tlv.Messages.Groups
{
   [TlvGroup(Tag.Group_PrintData, requirement: Requirement.Mandatory)]
   public class PrintData
   {
      /// <summary>
      /// This value determines the workflow used to print the tickets. 
      /// </summary>
      [TlvHexNumber(Tag.PrintOrigin, bitLength: 2, requirement: Requirement.Mandatory)]
      public PrintOrigin PrintOrigin { get; set; }

      /// <summary>
      /// Nullable, so PaperWidth can be left out of the message.
      /// </summary>
      [TlvBCDNumber(Tag.PaperWidth, bitLength: 2, requirement: Requirement.Optional)]
      public ushort? PaperWidth { get; set; }


      public override string ToString()
      {
         return $"PrintData(PrintOrigin={PrintOrigin},PaperWidth={PaperWidth})";
      }
   }
}
