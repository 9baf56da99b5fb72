using System;
using System.Collections.Generic;
using System.Text;

namespace SymeZa.AirTunes.Daap
{
    /// <summary>
    /// One tagged block: its four-character code and its payload length (both big-endian 32-bit),
    /// then the payload.
    /// </summary>
    internal abstract class DaapBlock
    {
        /// <summary>
        /// Written as the first four bytes, most significant first, so the code whose bytes spell
        /// "minm" goes out as those same four characters.
        /// </summary>
        private readonly uint mCode;

        protected DaapBlock(uint code)
        {
            mCode = code;
        }

        protected abstract byte[] Payload { get; }

        public byte[] Data
        {
            get
            {
                byte[] payload = Payload;
                // The eight header bytes (code, then length) come before the payload.
                byte[] data = new byte[8 + payload.Length];

                byte[] code = BitConverter.GetBytes(mCode);
                // BitConverter gives host order; reversing on little-endian hosts makes it
                // big-endian.
                Endian.LEArray(code);
                Array.Copy(code, 0, data, 0, 4);

                // Counts payload bytes only, not the header: "Café" gives 5, since é takes two
                // bytes in UTF-8.
                byte[] length = BitConverter.GetBytes((uint)payload.Length);
                Endian.LEArray(length);
                Array.Copy(length, 0, data, 4, 4);

                Array.Copy(payload, 0, data, 8, payload.Length);
                return data;
            }
        }
    }

    /// <summary>
    /// A string, as UTF-8 without terminator.
    /// </summary>
    internal class DaapStringBlock : DaapBlock
    {
        private readonly string mValue;

        public DaapStringBlock(uint code, string value) : base(code)
        {
            mValue = value;
        }

        protected override byte[] Payload
        {
            // A null value throws here (ArgumentNullException), not when the block is built.
            get { return Encoding.UTF8.GetBytes(mValue); }
        }
    }

    /// <summary>
    /// Its blocks one after the other, in list order.
    /// </summary>
    internal class DaapContainerBlock : DaapBlock
    {
        private readonly List<DaapBlock> mBlocks;

        public DaapContainerBlock(uint code, List<DaapBlock> blocks) : base(code)
        {
            mBlocks = blocks;
        }

        protected override byte[] Payload
        {
            get
            {
                var payload = new List<byte>();
                foreach (var block in mBlocks)
                {
                    // Each child brings its own 8-byte header, so the container's length is the
                    // sum of the children's lengths plus 8 for each child.
                    payload.AddRange(block.Data);
                }

                return payload.ToArray();
            }
        }
    }
}
