using EFTServer.Comm.Tlv.Messages;
using System;
using System.Collections.Generic;

namespace EFTServer.Comm.Tlv
{
    public static class TlvHelper
    {
        public static MessageType? GetMessageType(TlvBlock header)
        {
            // Reads the message type as 4 BCD digits from the header. A null result means the
            // value could not be parsed.
            ulong? mt = Conversions.BcdToUInt64(header[Tag.MessageType].Data, 4);
            return mt == null ? (MessageType?) null : (MessageType) mt.Value;
        }

        public static Type MessageTypeToType(MessageType? t)
        {
            if (t == null)
                return null;

            // The class is found by name, so every MessageType member must match a class in the
            // Messages namespace. An unmatched name returns null.
            return Type.GetType("EFTServer.Comm.Tlv.Messages.TlvMessage`1[EFTServer.Comm.Tlv.Messages." + t + "]");
        }

        /// <summary>
        /// Returns the number of bytes used by the length field, or 0 when the data ends early, so
        /// a streaming caller can wait for more bytes. Example: 0x82 0x01 0x2C gives a length of
        /// 300 and returns 3.
        /// </summary>
        public static uint DeserializeLength(byte[] data, uint offset, out uint messageLength)
        {
            messageLength = 0;
            if (data == null || data.Length <= offset)
                return 0;

            uint ret = offset;
            byte b = data[ret];

            messageLength = b;
            if ((b & 0x80) == 0x80) // we found a multi-byte length
            {
                int x = 0;
                int bytes = b & 0x7F;
                for (int i = 0; i != bytes; i++)
                {
                    // Each extra length byte must lie inside the array. Otherwise 0 is returned
                    // and the reader should try again once more data arrives.
                    if (ret >= data.Length - 1)
                        return 0; // this is not a problem in case of streaming

                    b = data[++ret];
                    // Shifting an int means lengths longer than 4 bytes overflow.
                    x <<= 8;
                    x |= b; // put the byte in b into the variable x
                }

                messageLength = (uint) x;
            }

            return ret + 1 - offset;
        }

        /// <summary>
        /// Returns the number of tag bytes used, or 0 for incomplete or invalid data. The whole
        /// tag, first byte included, is packed big-endian into a uint. Example: 9F 02 gives 0x9F02
        /// and returns 2.
        /// </summary>
        public static uint DeserializeTag(byte[] data, uint offset, out uint tag)
        {
            tag = 0;
            if (data == null || data.Length <= offset)
                return 0;

            uint ret = offset;
            tag = data[ret];

            // A low five bits of 0x1F in the first byte means the following bytes continue the tag
            // while their top bit is set.
            if ((tag & 0x1F) == 0x1F) // we found a multi-byte tag
            {
                byte b;
                do
                {
                    if (ret >= data.Length - 1)
                        return 0; // this is not a problem in case of streaming

                    b = data[++ret];

                    // "Sequence shall not be used as the first subsequent octet"
                    if ((b & 0x7F) == 0)
                    {
                        return 0; // it's a shame, tags shouldn't be invalid
                    }

                    tag = tag << 8;
                    tag = tag | b; // put the byte in b into the variable tag
                } while ((b & 0x80) == 0x80); // if we only found one byte, exit
            }

            return ret + 1 - offset;
        }

        public static IEnumerable<byte> SerialiseTag(Tag tag)
        {
            var ret = new List<byte>();

            var tagInt = (uint) tag;
            // A tag of 0 still takes one byte, 0x00.
            if (tagInt == 0)
                ret.Add(0);

            for (; tagInt != 0; tagInt = tagInt >> 8)
                ret.Insert(0, (byte) (tagInt & 0xff));

            return ret;
        }

        /// <summary>
        /// Short form under 128, otherwise 0x80 plus the byte count. Example: 300 gives 82 01 2C.
        /// </summary>
        public static IEnumerable<byte> SerialiseLength(uint length)
        {
            if (length < 128)
                return new[] {(byte) length};

            if (length < 256)
                return new[] {(byte) (0x80 | 1), (byte) length};

            if (length < 65536)
                return new[] {(byte) (0x80 | 2), (byte) (length >> 8), (byte) length};

            if (length < 16777216)
                return new[] {(byte) (0x80 | 3), (byte) (length >> 16), (byte) (length >> 8), (byte) length};

            return new[]
                   {
                       (byte) (0x80 | 4), (byte) (length >> 24), (byte) (length >> 16), (byte) (length >> 8), (byte) length
                   };
        }

        /// <summary>
        /// Counts the bytes up to the highest non-zero byte, so a tag of 0 gives 0, whereas
        /// SerialiseTag writes one byte for it.
        /// </summary>
        public static uint DetermineTagLength(Tag tag)
        {
            var x = (uint) tag;
            uint length = 0;
            while (x != 0)
            {
                x >>= 8;
                length++;
            }

            return length;
        }

        /// <summary>
        /// Must stay in step with the thresholds in SerialiseLength.
        /// </summary>
        public static uint DetermineLengthLength(uint length)
        {
            if (length < 128)
                return 1;

            if (length < 256)
                return 2;

            if (length < 65536)
                return 3;

            if (length < 16777216)
                return 4;

            return 5;
        }

        /// <summary>
        /// Bit 0x20 of the first byte marks a constructed tag. Example: 0xBF0C is reduced to 0xBF,
        /// which has the bit set.
        /// </summary>
        public static bool IsConstructed(uint tag)
        {
            while (tag >= 0x100) // locate most sig octet
                tag = tag >> 8; // make value of X, Y or Z visible to right of Tag

            return (tag & 0x20) == 0x20;
        }
    }
}
