using System;

namespace EFTServer.Comm.Tlv.Messages.Groups
{
   /// <summary>
   /// Extra information which content is defined per peripheral device.
   /// </summary>
   [TlvGroup(Tag.Group_ExtraInformation, Requirement.Mandatory)]
   public class ExtraInformation
   {
      [TlvASCIIString(Tag.ExtraInformationName, maxLength: 16, requirement: Requirement.Mandatory)]
      public string Name { get; set; }

      [TlvASCIIString(Tag.ExtraInformationValue, maxLength: 64, requirement: Requirement.Mandatory)]
      public string Value { get; set; }

      /// <summary>
      /// Unit must hold at least two bytes, the prefix then the unit, or the getters below throw.
      /// </summary>
      [TlvBytes(Tag.ExtraInformationUnit, maxBits: 2, requirement: Requirement.Mandatory)]
      public byte[] Unit { get; set; }

      public override string ToString()
      {
         // The prefix and the unit are read from Unit[0] and Unit[1], so a null or short Unit
         // array makes ToString throw.
         return $"ExtraInformation(Name={Name},Value={Value},UnitPrefix={GetUnitPrefix()},Unit={GetUnit()})";
      }

      /// <summary>
      /// Returns the unit prefix, taken from the first unit byte.
      /// </summary>
      public UnitPrefix GetUnitPrefix()
      {
         return (UnitPrefix)Unit[0];
      }

      /// <summary>
      /// Returns the unit, taken from the second unit byte.
      /// </summary>
      public Unit GetUnit()
      {
         return (Unit)Unit[1];
      }

      private string FormatUnit(byte[] unitBytes)
      {
         // A unit value of 0 gives an empty suffix.
         if ((ushort)GetUnit() == 0)
         {
            return "";
         }

         if (GetUnitPrefix() != UnitPrefix.None)
         {
            // With a prefix present, the unit name is lowercased and joined to it; the result
            // starts with a space.
            return $" {GetUnitPrefix()}{GetUnit().ToString().ToLower()}";
         }

         return $" {GetUnit()}";
      }
   }
}
