namespace EFTServer.Comm.Tlv.Messages.Groups
{
   [TlvGroup(Tag.Group_TicketData, requirement: Requirement.Mandatory)]
   public class TicketData
   {
      /// <summary>
      /// Indicates the type of this ticket.
      /// </summary>
      [TlvHexNumber(Tag.TicketType, bitLength: 2, requirement: Requirement.Mandatory)]
      public TicketType TicketType { get; set; }

      /// <summary>
      /// Header text of the ticket. Optional. This field can be used for the T3 ticket only.
      /// </summary>
      [TlvASCIIString(Tag.TicketHeader, maxLength: 1024, requirement: Requirement.Optional)]      // T3 ticket only
      public string TicketHeader { get; set; }

      /// <summary>
      /// Ticket contents.
      /// </summary>
      [TlvASCIIString(Tag.TicketBody, maxLength: 2048, requirement: Requirement.Mandatory)]
      public string TicketBody { get; set; }

      /// <summary>
      /// Footer of the Ticket. Optional. This field can be used for the T3 Ticket only.
      /// </summary>
      [TlvASCIIString(Tag.TicketFooter, maxLength: 1024, requirement: Requirement.Optional)]
      public string TicketFooter { get; set; }

      public override string ToString()
      {
         return $"TicketData(TicketType={TicketType},TicketHeader={TicketHeader},TicketBody={TicketBody},TicketFooter={TicketFooter})";
      }
   }
}
