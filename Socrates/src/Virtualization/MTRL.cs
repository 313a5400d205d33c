/*
 * Reads and writes a fixed 20-byte chunk body: the magic number, a run of fixed values that must
 * match exactly, the two single-byte fields, and a closing fixed value. Read rejects a body of any
 * other length or with any differing fixed value, and Write emits the same layout in the same
 * order.
 */
using Socrates.Compression;
using Socrates.IO;

namespace Socrates.Virtualization
{
    [TargetQuad("MTRL")]
    public class MTRL : VirtualChunk
    {
        public byte PalIndex { get; set; }
        public byte ExtraCount { get; set; }

        protected override bool Read(DataStream d)
        {
            if (d.Length != 20)
                return false;

            this.MagicNumber = d.ReadMagicNumber();

            if (d.ReadUInt32() != 0 || d.ReadUInt32() != 0xffff0000 || d.ReadUInt16() != 0)
                return false;

            PalIndex = d.ReadByte();
            ExtraCount = d.ReadByte();

            if (d.ReadUInt32() != 0x320000)
                return false;

            return true;
        }

        protected override void Write(DataStream d)
        {
            d.Write(MagicNumber);
            d.Write(0);
            d.Write(0xffff0000);
            d.Write((ushort)0);
            d.Write(PalIndex);
            d.Write(ExtraCount);
            d.Write(0x320000u);
        }
    }
}
