/*
 * Holds frame sizes as 16.16 fixed-point pairs. A 12-byte header (magic, count, Unk1) is followed
 * by all widths, then all heights. Each is a 32-bit value divided by 65536, so 0x00018000 reads as
 * 1.5.
 */
using System;
using System.Linq;
using Socrates;
using System.Windows;
using Socrates.IO.Sections.Data;
using Socrates.IO;

namespace Socrates.Virtualization
{
	[TargetQuad("TDF ")]
    public class TDF : DirectoryChunkBase<TdfEntry>
    {
		public uint Unk1 { get; set; }

		protected override bool Read(DataStream d)
		{
			MagicNumber = d.ReadMagicNumber();
			var count = d.ReadUInt32();
			Unk1 = d.ReadUInt32();

			Items.Clear();

			// Each entry takes 8 bytes, 4 for its width and 4 for its height.
			if (d.Length != 12 + (count * 8))
                return false;

			for (int i = 0; i < count; i++)
			{
				Items.Add(new TdfEntry() { Width = d.ReadUInt32() / 65536F });
			}
			for (int i = 0; i < count; i++)
			{
				var item = Items[i];
				item.Height = d.ReadUInt32() / 65536F;
				// Writing the item back keeps the height even when TdfEntry is a value type and
				// item is only a copy.
				Items[i] = item;
			}

			return true;
		}

		protected override void Write(DataStream d)
		{
			d.Write(MagicNumber);
			d.Write((uint)Items.Count);
			d.Write(Unk1);
			// Convert.ToUInt32 rounds to the nearest value and throws OverflowException on
			// negative or oversized sizes.
			for (int i = 0; i < Items.Count; i++) d.Write(Convert.ToUInt32(Items[i].Width * 65536));
			for (int i = 0; i < Items.Count; i++) d.Write(Convert.ToUInt32(Items[i].Height * 65536));
		}
	}
}
