/*
 * Marks message classes and properties with a TLV tag, a size and a requirement level, which the
 * serializer reads to pick each value's encoding and to decide whether a missing tag is an error.
 */
using System;

namespace EFTServer.Comm.Tlv
{
    public class TlvAttribute : Attribute
    {
        /// <summary>
        /// The serializer divides Size by 2 for BCD and hex numbers and by 8 for bit fields to get
        /// a byte count, e.g. 12 gives 6 bytes for BCD and 64 gives 8 bytes for a bit field.
        /// </summary>
        public int Size { get; }
        public Tag Tag { get; }
        /// <summary>
        /// During deserialization, Mandatory or Echoed makes an absent tag throw, and any other
        /// level leaves the property unset.
        /// </summary>
        public Requirement Requirement { get; }

        public TlvAttribute(Tag tag, int size, Requirement requirement)
        {
            Size = size;
            Tag = tag;
            Requirement = requirement;
        }
    }

    public class TlvBCDNumberAttribute : TlvAttribute
    {
        public TlvBCDNumberAttribute(Tag tag, int bitLength, Requirement requirement) : base(tag, bitLength, requirement)
        {
        }
    }

    public class TlvASCIIStringAttribute : TlvAttribute
    {
        public TlvASCIIStringAttribute(Tag tag, int maxLength, Requirement requirement) : base(tag, maxLength, requirement)
        {
        }
    }

    public class TlvBitFieldAttribute : TlvAttribute
    {
        public TlvBitFieldAttribute(Tag tag, int bitLength, Requirement requirement) : base(tag, bitLength, requirement)
        {
        }
    }

    public class TlvHexNumberAttribute : TlvAttribute
    {
        public TlvHexNumberAttribute(Tag tag, int bitLength, Requirement requirement) : base(tag, bitLength, requirement)
        {
        }
    }

    public class TlvBytesAttribute : TlvAttribute
    {
        public TlvBytesAttribute(Tag tag, int maxBits, Requirement requirement) : base(tag, maxBits, requirement)
        {
        }
    }

    public class TlvDateTimeAttribute : TlvAttribute
    {
        public TlvDateTimeAttribute(Tag tag, Requirement requirement) : base(tag, 7, requirement)
        {
        }
    }

    public class TlvGroupAttribute : TlvAttribute
    {
        /// <summary>
        /// A group marks a nested block; when a property has another attribute alongside it, the
        /// group supplies the outer tag and the other attribute describes the content.
        /// </summary>
        public TlvGroupAttribute(Tag tag, Requirement requirement) : base(tag, 0, requirement)
        {
        }
    }
}
