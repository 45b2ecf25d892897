/*
 * Frames TLV messages on a network stream: a 4-byte big-endian length, the ASCII marker, then the
 * serialized root block, where the length counts marker and root but not itself. ExtractMessage
 * scans for the marker, checks the length and reads the root bytes, DeserializeMessage parses them
 * and checks the body CRC against the footer, and SerializeMessage builds the same layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZenroNo.Wrapper;
using MelraTec.Utilities;
using EFTServer.Comm.Tlv.Messages;

namespace EFTServer.Comm.Tlv
{
    public static class MessageProcessor
    {
        public static async Task<byte[]> ExtractMessage( NetworkStream stream, CancellationToken token)
        {
            var bytesRead = 0u;
            var messageId = Encoding.ASCII.GetBytes("P4Y-ECR!");
            // The 12-byte window holds the length field followed by the marker, so once the marker
            // is found the first four bytes are the length.
            var lengthBuffer = new byte[4 + messageId.Length];

            //This will read from the stream until the header has been detected or the cancellation token has been cancelled
            var headerDetected = await ReadUntilHeaderDetected(stream, lengthBuffer, messageId, token).ConfigureAwait(false);
            if (!headerDetected) return new byte[0];

            bytesRead += (uint) lengthBuffer.Length;

            var length = Conversions.HexToUInt64(lengthBuffer, 4).Value;
            // The upper bound keeps (int)length + 4 from overflowing.
            if (length < (ulong) messageId.Length || length > (ulong) (int.MaxValue - 4))
            {
                throw new Exception("TlvMessage::Deserialise(): Invalid message length.");
            }

            // Example: length 32 gives expectedBytes 36 and a 24-byte body; bytesRead is then 12 +
            // 24, so a short body fails the check below.
            var expectedBytes = (int) length + 4; var sBytes = expectedBytes - 4 - messageId.Length;
            var messageData = ReadMessageBody(stream, sBytes);
            bytesRead += (uint) messageData.Length;

            if (expectedBytes != bytesRead)
            {
                throw new Exception("TlvMessage::Deserialise(): Expected number of bytes != read bytes.");
            }

            return messageData;
        }

        private static byte[] ReadMessageBody(NetworkStream stream, int count)
        {
            using (var body = new MemoryStream())
            {
                // Chunks of at most 80 KiB mean a large declared length is not allocated in full
                // before data arrives; a count of 0 yields an empty array.
                var chunk = new byte[Math.Min(count, 81920)];
                var remaining = count;
                while (remaining > 0)
                {
                    var requested = Math.Min(remaining, chunk.Length);
                    var read = ExtensionMethods.ReadBytes((Stream) stream, chunk, 0, requested);
                    if (read <= 0) break;

                    body.Write(chunk, 0, read);
                    remaining -= read;
                    // ReadBytes only returns short when the stream ends, so there is nothing more
                    // to read.
                    if (read < requested) break;
                }

                return body.ToArray();
            }
        }

        private static async Task<bool> ReadUntilHeaderDetected(NetworkStream stream, byte[] buffer, byte[] header, CancellationToken token)
        {
            if (header.Length > buffer.Length) return false;

            if (stream == null) return false;

            //Fill up the buffer
            if (await ReadEntireBuffer(stream, buffer, token).ConfigureAwait(false) == 0) return false;

            var next = new byte[1];
            // Each pass drops the oldest byte and appends one new byte, sliding the window until
            // it ends with the marker.
            while(!buffer.ContainsArray(header))
            {
                //Shift
                Array.Copy(buffer, 1, buffer, 0, buffer.Length - 1);
                //Read as the buffer was filled, so a cancelled token ends the search
                if (await ReadEntireBuffer(stream, next, token).ConfigureAwait(false) == 0) return false;

                //Read next byte to fill buffer
                buffer[buffer.Length - 1] = next[0];
            }

            return true;
        }

        private static async Task<int> ReadEntireBuffer(NetworkStream stream, byte[] buffer, CancellationToken token)
        {
            var totalNumberOfBytesRead = 0;
            try
            {
                while (totalNumberOfBytesRead < buffer.Length && !token.IsCancellationRequested)
                {
                    var numberOfBytesRead = await ((Stream) stream).ReadAsync(
                        buffer,
                        totalNumberOfBytesRead,
                        buffer.Length - totalNumberOfBytesRead, token).ConfigureAwait(false);
                    // A zero read means the peer closed the stream; the count so far is returned.
                    if (numberOfBytesRead == 0) break;
                    totalNumberOfBytesRead += numberOfBytesRead;
                }
            }
            catch (OperationCanceledException)
            {
                //this is normal behaviour with cancelling the reading
                totalNumberOfBytesRead = 0;
            }

            // A cancellation that throws discards any partial count; one seen by the loop
            // condition returns what was read.
            return totalNumberOfBytesRead;
        }

        public static ITlvMessage DeserializeMessage(byte[] buffer)
        {
            var bodyOffset = 0u;
            var bodySize = 0u;
            // The callback gets each block's absolute offset in buffer and its full size, header
            // included, which the CRC check below needs.
            TlvBlock.Deserialize(buffer, 0, (offset, size, block) =>
            {
                if (block.Tag == Tag.Group_Body)
                {
                    bodyOffset = offset;
                    bodySize = size;
                }
            }, out var parsedBlock);

            var message = TlvSerializer.Deserialize(parsedBlock);

            // A message without a body block is returned unchecked.
            if (bodySize > 0)
            {
                var crc = new CRC32();
                // The CRC skips the body's own tag and length bytes and covers only its content,
                // matching SerializeMessage.
                var d = parsedBlock[Tag.Group_Body].GetHeaderSize();
                var val = crc.ComputeHash(buffer, (int)(bodyOffset + d), (int)(bodySize - d));
                if (!val.SequenceEqual(message.Footer.MDC)) throw new Exception("invalid message");
            }
            return message;
        }

        public static byte[] SerializeMessage(ITlvMessage message)
        {
            var buffer = new List<byte>();

            var root = TlvSerializer.Serialize(message);

            var header = Encoding.ASCII.GetBytes("P4Y-ECR!");
            var body = root[Tag.Group_Body].Serialize();

            var d = root[Tag.Group_Body].GetHeaderSize();
            var crc = new CRC32();
            var val = crc.ComputeHash(body, (int)d, body.Length - (int)d);
            // The MDC is set before the root is serialized so the checksum is in the output; the
            // message must carry a footer with an Mdc block.
            root[Tag.Group_Footer][Tag.Mdc].Data = val;

            var rootBytes = root.Serialize();
            // The prefix counts marker and root bytes, e.g. 8 + 100 = 108 for a 100-byte root.
            buffer.AddRange(Conversions.UInt64ToHex((uint)(header.Length + rootBytes.Length), 4));
            buffer.AddRange(header);
            buffer.AddRange(rootBytes);

            var total = 4 + header.Length + rootBytes.Length;
            if (total != buffer.Count)
                throw new Exception("Wrong size: " + total + "/" + buffer.Count);

            return buffer.ToArray();
        }
    }
}
