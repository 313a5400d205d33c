/*
 * Reads and writes a fixed 24-byte record: the magic number, three integers, and a four-character
 * target type with a target ID that together name another chunk. The target defaults to "TDF "
 * with ID 0. Read fails on any other length.
 */
using Socrates;
using System.Windows;
using Socrates.IO;

namespace Socrates.Virtualization
{
	[TargetQuad("TDT ")]
    public class TDT : VirtualChunk
    {
        public int Unk1 { get; set; }
        public int Unk2 { get; set; }
		public int Unk3 { get; set; }
        public Quad TargetQuad { get; set; }
        public uint TargetID { get; set; }

        public TDT() : this("TDF ", 0) { }
        public TDT(uint sourceId) : this("TDF ", sourceId) { }
        public TDT(string sourceQuad, uint sourceId)
        {
            TargetQuad = sourceQuad;
            TargetID = sourceId;
        }


		protected override bool Read(DataStream d)
		{
            if (d.Length != 24)
                return false;

			MagicNumber = d.ReadMagicNumber();
			Unk1 = d.ReadInt32();
			Unk2 = d.ReadInt32();
			Unk3 = d.ReadInt32();
			// The target type is read as four characters and converted to a Quad; Write emits its
			// characters back at the same position.
			TargetQuad = new string(d.ReadChars(4, true));
			TargetID = d.ReadUInt32();

			return true;
		}

		protected override void Write(DataStream d)
		{
			d.Write(MagicNumber);
			d.Write(Unk1);
			d.Write(Unk2);
			d.Write(Unk3);
			d.Write(TargetQuad.ToCharArray(), true, false);
			d.Write(TargetID);
		}
	}
}
