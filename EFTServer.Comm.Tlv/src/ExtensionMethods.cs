/*
 * Stream and byte-array helpers for the framing code: a write that reports its byte count, a check
 * for a trailing byte pattern, and a read loop that keeps reading until a count is met or the
 * stream ends.
 */
using System.IO;

namespace EFTServer.Comm.Tlv
{
    public static class ExtensionMethods
    {
        public static uint WriteBytes(this Stream stream,byte[] data, int offset, int count)
        {
            stream.Write(data, offset, count);
            return (uint)count;
        }

        /// <summary>
        /// Tests only the end of buffer: with a 12-byte buffer and an 8-byte header, s is 4 and
        /// bytes 4 to 11 are compared.
        /// </summary>
        public static bool ContainsArray(this byte[] buffer, byte[] header)
        {
            var s = buffer.Length - header.Length;
            if (s < 0) return false;

            for (var i = 0; i != header.Length; ++i)
            {
                if (header[i] != buffer[i + s])
                {
                    return false;
                }
            }

            return true;
        }

        public static int ReadBytes(this Stream stream, byte[] buffer, int offset, int count)
        {
            var remaining = count;
            while (remaining > 0)
            {
                var bytesRead = stream?.Read(buffer, offset, remaining) ?? 0;
                if (bytesRead <= 0) return count - remaining;

                remaining -= bytesRead;
                offset += bytesRead;
            }

            return count;
        }
    }
}
