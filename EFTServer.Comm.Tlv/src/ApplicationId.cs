using System;

namespace EFTServer.Comm.Tlv
{
   /// <summary>
   /// Values are stored as UInt16 and encoded in 2 bits as hex.
   /// </summary>
   public enum ApplicationId : UInt16
   {
      Sdk = 0x00,
      Rdm = 0x01,
      Ctap = 0x02,
      Ecr = 0x03,
      Tsc = 0x04,
      Mdb = 0x05,
      Custom = 0x06,
   }
}
