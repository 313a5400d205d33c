/*
 * Reads and writes a fixed 16-byte scene record: the magic number, the frame count, Unk1 and a
 * fade type stored as a 32-bit value. Read fails on any other length, and new scenes start with
 * Unk1 set to 1.
 */
using Socrates.Virtualization;
using Socrates.IO;

namespace Socrates.Virtualization
{
    [TargetQuad("SCEN")]
    public class SCEN : VirtualChunk
    {
        public uint FrameCount { get; set; }
        public uint Unk1 { get; set; }
        public SceneFadeType FadeType { get; set; }

        public SCEN() { Unk1 = 0x01; }

        protected override bool Read(DataStream d)
        {
            if (d.Length != 16)
                return false;

            MagicNumber = d.ReadMagicNumber();
            FrameCount = d.ReadUInt32();
            Unk1 = d.ReadUInt32();
            // The value is cast without a range check, so an unlisted fade number is kept as it
            // is.
            FadeType = (SceneFadeType)d.ReadUInt32();

            return true;
        }

        protected override void Write(DataStream d)
        {
            d.Write(MagicNumber);
            d.Write(FrameCount);
            d.Write(Unk1);
            d.Write((uint)FadeType);
        }
    }
}
