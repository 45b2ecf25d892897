using EFTServer.Comm.Tlv;

namespace EFTServer.Comm.Tlv.Messages.Groups
{
   /// <summary>
   /// Host and terminal will use this information to determine the Recovery Timer delay in case of lost
   /// messages.
   /// </summary>
   [TlvGroup(Tag.Group_ConnectionParameters, requirement: Requirement.Mandatory)]
   public class ConnectionParameters
   {
      /// <summary>
      /// Keep Alive interval in seconds at which the Host and terminal will send any TLV Message to re-set their
      /// own keep alive timer .0 = disabled
      /// </summary>
      [TlvBCDNumber(Tag.KeepAliveInterval, bitLength: 4, requirement: Requirement.Mandatory)]
      public ushort KeepAliveinterval { get; set; }

      /// <summary>
      /// A KeepAliveinterval of 0 disables the keep alive timer.
      /// </summary>
      public override string ToString()
      {
         return $"ConnectionParameters(KeepAliveinterval={KeepAliveinterval})";
      }
   }
}
