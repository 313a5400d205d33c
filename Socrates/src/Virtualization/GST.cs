/*
 * Reads and writes a string table made of a 20-byte header, a string area and an index. Each index
 * entry holds a string offset plus IndexEntryLength − 4 bytes of per-entry Data. Offsets in the
 * header and index count from the end of the header. Write lays out the strings first, then the
 * index, then fills in the header, because the index offset is only known once the strings are
 * placed.
 */
using Socrates.IO.Sections.Data;
using System;
using System.Linq;
using System.Text;
using Socrates.IO;

namespace Socrates.Virtualization
{
	[TargetQuad("GST ")]
	public class GST : DirectoryChunkBase<GSTEntry>
	{
		public const uint ACTOR_ENTRYLENGTH = 32;
		public const uint STRING_ENTRYLENGTH = 4;
		public const uint KEY_AND_STRING_ENTRYLENGTH = 8;

		public uint IndexEntryLength { get; set; }

		public GST()
		{
			IndexEntryLength = KEY_AND_STRING_ENTRYLENGTH;
		}

		protected override bool Read(DataStream d)
		{
			MagicNumber = d.ReadMagicNumber();
			IndexEntryLength = d.ReadUInt32();

			// Each index entry needs at least room for its 4-byte string offset.
			if (IndexEntryLength < STRING_ENTRYLENGTH)
				return false;

			uint numEntries = d.ReadUInt32();
			uint indexOff = d.ReadUInt32();
			if (d.ReadUInt32() != uint.MaxValue)
				return false;

			Items.Clear();
			for (uint i = 0; i < numEntries; i++)
			{
				// For example, with indexOff 100 and 8-byte entries, entry 2 starts at 100 + 20 +
				// 16 = 136.
				d.Position = indexOff + 20 + (i * IndexEntryLength);

				uint stringOff = d.ReadUInt32();
				var item = new GSTEntry();

				item.Data = d.ReadBytes((int)IndexEntryLength - 4);
				d.Position = 20 + stringOff;
				// A string is a one-byte length followed by that many Windows-1252 bytes, so it
				// holds at most 255 bytes.
				item.String = Encoding.GetEncoding(1252).GetString(d.ReadBytes(d.ReadByte()));

				Items.Add(item);
			}

			return true;
		}

		protected override void Write(DataStream d)
		{
			// Reserves the header, which is written last once the index offset is known.
			d.Length = 20;
			d.Position = 20;

			uint[] offList = new uint[Items.Count];
			uint indexOff;

			for (int i = 0; i < Items.Count; i++)
			{
				offList[i] = (uint)(d.Position - 20);
				d.Write(Items[i].String ?? "", Encoding.GetEncoding(1252));
			}

			// The index starts right after the last string.
			indexOff = (uint)(d.Length - 20);

			for (int i = 0; i < Items.Count; i++)
			{
				d.Write(offList[i]);
				d.Write(Items[i].Data, 0, (int)IndexEntryLength - 4);
			}

			d.Position = 0;
			d.Write(MagicNumber);
			d.Write(IndexEntryLength);
			d.Write((uint)Items.Count);
			d.Write(indexOff);
			d.Write(uint.MaxValue);
		}
	}
}
