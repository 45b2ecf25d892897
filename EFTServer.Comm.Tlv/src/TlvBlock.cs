using System;
using System.Collections.Generic;
using System.Linq;

namespace EFTServer.Comm.Tlv
{
    /// <summary>
    /// A TLV node: primitive blocks carry Data, constructed ones carry children.
    /// </summary>
    public class TlvBlock
    {
        private readonly List<TlvBlock> _children;

        public TlvBlock(Tag tag)
        {
            Tag = tag;
            _children = new List<TlvBlock>();
        }

        public TlvBlock(Tag tag, byte[] data)
        {
            Tag = tag;
            Data = data;
            _children = new List<TlvBlock>();
        }

        /// <summary>
        /// The list is kept as given, not copied.
        /// </summary>
        public TlvBlock(Tag tag, List<TlvBlock> children)
        {
            Tag = tag;
            _children = children;
        }

        public TlvBlock(Tag tag, TlvBlock child)
        {
            Tag = tag;
            _children = new List<TlvBlock> {child};
        }

        public Tag Tag { get; }

        public byte[] Data { get; set; }

        public void AddChild(TlvBlock block)
        {
            _children.Add(block);
        }

        #region Decoding & Encoding

        /// <summary>
        ///     Recursively deserialize a byte array into Tlv blocks.
        /// </summary>
        /// <param name="data">Byte array containing encoded data.</param>
        /// <param name="offset">Offset to begin decoding.</param>
        /// <param name="blockRead"></param>
        /// <param name="block">Tlv block.</param>
        /// <returns>Number of bytes decoded.</returns>
        public static uint Deserialize(byte[] data, uint offset, OnBlockReadDelegate blockRead, out TlvBlock block)
        {
            //Read & convert the tag bytes, otherwise throw an exception.
            var tagOffset = TlvHelper.DeserializeTag(data, offset, out var iTag);

            //Read, decode the length field. Parse the length block to determine how many subsequent tag bytes represent the length
            //We also get the exact length of the block so we know how many bytes we need copy to a new array
            var lengthOffset = TlvHelper.DeserializeLength(data, offset + tagOffset, out var length);

            // Constructed tags read children until length bytes are consumed. blockRead gets each
            // child's absolute offset and total size after that child's own children were
            // reported, and is never called for the outermost block.
            if (TlvHelper.IsConstructed(iTag))
            {
                var children = new List<TlvBlock>();
                var localOffset = 0U;

                while (localOffset < length)
                {
                    //Recurse into the packet
                    var res = Deserialize(data, offset + tagOffset + lengthOffset + localOffset, blockRead, out var childBlock);
                    blockRead(offset + tagOffset + lengthOffset + localOffset, res, childBlock);
                    localOffset += res;

                    children.Add(childBlock);
                }

                block = new TlvBlock((Tag) iTag, children);
            }
            else
            {
                //Deserialize into a byte stream
                var bsData = new byte[length];
                // Copies the content, so the block does not share the input array.
                Array.Copy(data, offset + tagOffset + lengthOffset, bsData, 0, length);
                block = new TlvBlock((Tag) iTag, bsData);
            }

            // Bytes consumed: tag, length field and content.
            return tagOffset + lengthOffset + length;
        }

        /// <summary>
        ///     Recursively encode the object model to byte array.
        /// </summary>
        /// <returns>Byte array.</returns>
        public byte[] Serialize()
        {
            var buffer = new List<byte>();

            //Get tag bytes
            buffer.AddRange(TlvHelper.SerialiseTag(Tag));

            //Get length bytes
            var contentSize = GetContentSize();
            // The length comes from the content before it is written, so the prefix matches what
            // follows; non-empty Data is written instead of children.
            buffer.AddRange(TlvHelper.SerialiseLength(contentSize));

            //Serialise content
            if ((Data != null) && (Data.Length != 0))
                buffer.AddRange(Data);
            else
                foreach (var child in _children)
                    buffer.AddRange(child.Serialize());

            return buffer.ToArray();
        }

        public void Remove(Tag tag)
        {
            // Only the first child with the tag is removed; if none exists the list is unchanged.
            var child = _children.FirstOrDefault(c => c.Tag == tag);
            _children.Remove(child);
        }

        /// <summary>
        /// First child with the tag, or null.
        /// </summary>
        public TlvBlock this[Tag tag] => _children.FirstOrDefault(c => c.Tag == tag);

        public uint GetBlockSize()
        {
            var cs = GetContentSize();
            var hs = GetHeaderSize();
            return hs + cs;
        }

        public uint GetHeaderSize()
        {
            // Tag bytes plus length-field bytes: the offset from block start to its content, used
            // to skip the header when checksumming.
            return TlvHelper.DetermineTagLength(Tag) + TlvHelper.DetermineLengthLength(GetContentSize());
        }

        private uint GetContentSize()
        {
            return (uint) ((Data?.Length ?? 0) + (_children?.Sum(c => c.GetBlockSize()) ?? 0));
        }

        public IEnumerable<TlvBlock> GetChildren()
        {
            return _children;
        }

        public delegate void OnBlockReadDelegate(uint offset, uint size, TlvBlock block);

        #endregion
    }
}
