using System;
using System.Text;

namespace EFTServer.Comm.Tlv
{
    public static class Conversions
    {
        /// <summary>
        /// Null gives null; otherwise each byte is read as one ASCII character, with no nibble
        /// unpacking.
        /// </summary>
        public static string BcdToString(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Null gives an empty array, not null; characters outside ASCII become '?' under the ASCII
        /// encoder.
        /// </summary>
        public static byte[] StringToBcd(string val)
        {
            return val == null ? new byte[0] : Encoding.ASCII.GetBytes(val);
        }

        /// <summary>
        /// Converts a 64-bit integer into a byte array representing a hex string
        /// </summary>
        /// <param name="value"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static byte[] UInt64ToHex(ulong? value, int size = 8)
        {
            // Null gives an empty array, not size zero bytes.
            if (!value.HasValue) return new byte[0];

            var result = new byte[size];
            // Big-endian: the lowest byte lands last and bits above size*8 are dropped, e.g.
            // 0x1234 with size 4 gives 00 00 12 34.
            for (var i = size - 1; i >= 0; --i)
            {
                result[i] = (byte) value;
                value >>= 8;
            }

            return result;
        }

        /// <summary>
        /// Converts a byte array to a ulong assuming the bytes are hex
        /// </summary>
        /// <param name="data"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static ulong? HexToUInt64(byte[] data, int size = 8)
        {
            // Reads the first size bytes big-endian; a shorter array is read whole and an empty
            // one gives 0, e.g. 01 02 gives 258.
            if (data == null) return null;

            if (data.Length < size) size = data.Length;

            // Up to four bytes fit a uint; the result widens to ulong either way.
            if (size <= 4)
            {
                uint result = 0;
                for (var i = 0; i != size; ++i)
                {
                    result <<= 8;
                    result |= data[i];
                }

                return result;
            }
            else
            {
                ulong result = 0;
                for (var i = 0; i != size; ++i)
                {
                    result <<= 8;
                    result |= data[i];
                }

                return result;
            }
        }

        private static byte UInt8ToBcd(byte value)
        {
            // UInt64ToBcd passes value % 100, so it never hits this clamp; 42 becomes 0x42.
            if (value >= 100) value = 0;
            return (byte) (((value / 10 << 4) & 0xF0) | (value % 10 & 0x0F));
        }

        /// <summary>
        /// Converts a 64-bit integer into a byte array representing a BCD Packed string
        /// </summary>
        /// <param name="value"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static byte[] UInt64ToBcd(ulong? value, int size = 8)
        {
            if (!value.HasValue) return new byte[0];

            var result = new byte[size];
            // Two decimal digits per byte, least significant pair last; digits beyond 2*size are
            // dropped, e.g. 1234 with size 3 gives 00 12 34.
            for (var i = size - 1; i >= 0; --i)
            {
                result[i] = UInt8ToBcd((byte) (value % 100));
                value /= 100;
            }

            return result;
        }

        /// <summary>
        /// Converts a byte array to a ulong assuming the bytes are Packed BCD
        /// </summary>
        /// <param name="data"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static ulong? BcdToUInt64(byte[] data, int size = 8)
        {
            if (data == null) return null;

            if (data.Length < size) size = data.Length;

            ulong result = 0;

            // At most 8 bytes, so 16 digits, are read; 12 34 gives 1234.
            if (size > 8) size = 8;
            for (var i = 0; i != size; ++i)
            {
                result *= 100;
                var nibble1 = (data[i] >> 4) & 0xF;
                var nibble2 = data[i] & 0xF;
                result += (byte) (nibble1 * 10 + nibble2);
            }

            return result;
        }

        public static DateTime? BcdToDateTime(byte[] data)
        {
            if (data == null) return null;

            // Layout: century and year in bytes 0-1, then month, day, hour, minute, second, two
            // BCD digits each. Out-of-range fields make the DateTime constructor throw.
            if (data.Length != 7) throw new FormatException("Wrong length");

            var seconds = ((data[6] & 0xF0) >> 4) * 10 + (data[6] & 0x0F);
            var minutes = ((data[5] & 0xF0) >> 4) * 10 + (data[5] & 0x0F);
            var hours = ((data[4] & 0xF0) >> 4) * 10 + (data[4] & 0x0F);
            var days = ((data[3] & 0xF0) >> 4) * 10 + (data[3] & 0x0F);
            var months = ((data[2] & 0xF0) >> 4) * 10 + (data[2] & 0x0F);
            var years = ((data[0] & 0xF0) >> 4) * 1000 + (data[0] & 0x0F) * 100 + ((data[1] & 0xF0) >> 4) * 10 +
                        (data[1] & 0x0F);

            return new DateTime(years, months, days, hours, minutes, seconds);
        }

        /// <summary>
        /// A date given as the number yyyyMMddHHmmss, packed as the 7 BCD bytes BcdToDateTime reads.
        /// </summary>
        public static byte[] DateTimeToBcd(ulong? value)
        {
            return UInt64ToBcd(value, 7);
        }

        public static ulong? BytesToUInt64(byte[] data, int size)
        {
            if (data == null) return null;

            // Sizes other than 1, 2, 4 and 8 fall through to null.
            if (size > 8) size = 8;

            // The bytes are reversed in a copy, so the caller's array stays as it was.
            if (BitConverter.IsLittleEndian)
            {
                data = (byte[]) data.Clone();
                Array.Reverse(data);
            }

            switch (size)
            {
                case 1:
                    return data[0];
                case 2:
                    return BitConverter.ToUInt16(data, 0);
                case 4:
                    return BitConverter.ToUInt32(data, 0);
                case 8:
                    return BitConverter.ToUInt64(data, 0);
            }

            return null;
        }
    }
}
