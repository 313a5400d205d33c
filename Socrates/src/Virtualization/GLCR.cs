/*
 * Holds a 256-entry colour palette and converts it to and from its chunk bytes. The chunk is a
 * 12-byte header (magic number, the value 4, entry count) followed by four bytes per entry. A full
 * palette stores all 256 entries. A partial one stores only the 236 entries from index 10 to 245,
 * and reading fills the ten slots at each end with opaque magenta. The list interface passes
 * straight to the fixed array, so the palette always holds 256 colours.
 */
using System;
using System.Collections;
using System.Windows.Media;
using System.Linq;
using Socrates.IO;
using System.Collections.Generic;

namespace Socrates.Virtualization
{
	[TargetQuad("GLCR")]
	public class GLCR : VirtualChunk, IList<Color>
	{
		Color[] Items;
		public bool IsPartial { get; set; }
		public int Count { get { return Items.Length; } }
		public bool IsReadOnly { get { return Items.IsReadOnly; } }
		public Color this[int index] { get { return Items[index]; } set { Items[index] = value; } }
		
		public GLCR()
		{
			Items = new Color[256];
		}

		protected override bool Read(DataStream d)
		{
			// Only sizes 1036 (12 + 256 × 4) and 956 (12 + 236 × 4) are accepted.
			if(d.Length != 1036 && d.Length != 956)
				return false;

			MagicNumber = d.ReadMagicNumber();

			if (d.ReadInt32() != 4) return false;

			var entryCount = d.ReadUInt32();
			if (entryCount != 256 && entryCount != 236) return false;

			IsPartial = entryCount != 256;

			Items = new Color[256];
			int pos = 0;

			while (pos < 256)
			{
				byte r, g, b;
				// A partial palette never stores slots 0–9 or 246–255, so these are filled here
				// instead of read.
				if (IsPartial && (pos < 10 || pos > 245))
				{
					Items[pos] = new Color() { R = 255, G = 0, B = 255, A = 255 };
					pos++;
					continue;
				}

				r = d.ReadByte();
				g = d.ReadByte();
				b = d.ReadByte();
				d.ReadByte(); // Always zero.

				// The first stored byte lands in B and the third in R; Write emits B first and R
				// third, so the order round-trips.
				Items[pos++] = new Color() {R = b, G = g, B = r, A = 255};
			}

			return true;
		}

		protected override void Write(DataStream d)
		{
			d.Write(this.MagicNumber);
			d.Write(4);
			d.Write(IsPartial ? 236 : 256);
			var cols = Items.ToList();
			if (IsPartial)
				cols = cols.Skip(10).Take(236).ToList();
			foreach (var item in cols)
			{
				d.Write(item.B);
				d.Write(item.G);
				d.Write(item.R);
				d.Write((byte)0);
			}
		}

		public IEnumerator<Color> GetEnumerator()
		{
			return ((IList<Color>)Items).GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IList<Color>)Items).GetEnumerator();
		}

		int IList<Color>.IndexOf(Color item)
		{
			return ((IList<Color>)Items).IndexOf(item);
		}

		/// <summary>
		/// Insert, RemoveAt, Add and Remove would change the size of a fixed array, which rejects
		/// them by throwing NotSupportedException.
		/// </summary>
		void IList<Color>.Insert(int index, Color item)
		{
			((IList<Color>)Items).Insert(index, item);
		}

		void IList<Color>.RemoveAt(int index)
		{
			((IList<Color>)Items).RemoveAt(index);
		}

		void ICollection<Color>.Add(Color item)
		{
			((IList<Color>)Items).Add(item);
		}

		void ICollection<Color>.Clear()
		{
			((IList<Color>)Items).Clear();
		}

		bool ICollection<Color>.Contains(Color item)
		{
			return ((IList<Color>)Items).Contains(item);
		}

		void ICollection<Color>.CopyTo(Color[] array, int arrayIndex)
		{
			((IList<Color>)Items).CopyTo(array, arrayIndex);
		}

		bool ICollection<Color>.Remove(Color item)
		{
			return ((IList<Color>)Items).Remove(item);
		}
	}
}
