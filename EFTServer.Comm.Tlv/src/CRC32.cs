/*
 * Computes the reflected CRC-32 one bit at a time: HashCore folds each byte into a running
 * register that starts at all ones, and HashFinal inverts the register and returns it as four
 * bytes, high byte first.
 */
using System.Security.Cryptography;

namespace MelraTec.Utilities
{
    /// <summary>
    /// CRC-32 (polynomial 0xEDB88320, as in zip), given as 4 bytes, most significant first.
    /// </summary>
    public class CRC32 : HashAlgorithm
    {
        private uint _crc;

        public CRC32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize()
        {
            _crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (var i = ibStart; i < ibStart + cbSize; i++)
            {
                _crc ^= array[i];
                for (var bit = 0; bit < 8; bit++)
                    _crc = (_crc & 1) != 0 ? (_crc >> 1) ^ 0xEDB88320 : _crc >> 1;
            }
        }

        protected override byte[] HashFinal()
        {
            // Empty input gives ~0xFFFFFFFF = 0, so the hash is 00 00 00 00.
            var crc = ~_crc;
            return new[] { (byte) (crc >> 24), (byte) (crc >> 16), (byte) (crc >> 8), (byte) crc };
        }
    }
}
