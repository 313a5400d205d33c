/*
 * Converts between an 8-bit indexed bitmap and its run-length chunk. The chunk is a 28-byte header
 * (magic, zero, OffsetX, OffsetY, right and bottom edges, total length), then a table of Height
 * two-byte row lengths. Each row follows as pairs of a skip count and a literal count, each pair
 * followed by its literal bytes. Pixel value 0 is the transparent colour: skipped pixels read back
 * as 0, and when UsesTransparency is set, Write turns runs of 0 into skips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Socrates.IO;

namespace Socrates.Virtualization
{
	[TargetQuad("MBMP")]
	public class MBMP : VirtualChunk, IPixelData
	{
		public int OffsetX { get; set; }
		public int OffsetY { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public byte[] Pixels { get; set; }
		public bool UsesTransparency { get; set; }

		public MBMP() : this(1, 1) { }
		public MBMP(int width, int height)
		{
			Width = width;
			Height = height;
			Pixels = new byte[width * height];
		}

		protected override void Write(DataStream d)
		{
			d.Write(MagicNumber);
			d.Write(0);
			d.Write(OffsetX);
			d.Write(OffsetY);
			// Right and bottom edges are stored rather than the size; Read subtracts the offsets
			// to get it back.
			d.Write(Width + OffsetX);
			d.Write(Height + OffsetY);
			// Placeholder for the total length, patched at offset 24 once all rows are written.
			d.Write(0);

			// Row counts.
			short[] rowCounts = new short[Height];
			// Skip past the row counts as we write this later.
			d.Position += (Height * 2);

			// Used in compression
			byte targetColor = 0;

			// Example with Width 6 and the row 0,0,5,7,0,0: two pixels are skipped, then two
			// literals follow, giving bytes 02 02 05 07. The trailing zeros end the row, so its
			// length entry is 4.
			if (UsesTransparency)
			{
				// Compress the pixel data.
				for (uint i = 0; i < Height * Width; i += (uint)Width)
				{
					uint p; int skipped = 0;
					// Skip past transparency at the beginning of the row data.
					for (p = i; skipped < Width && Pixels[p] == targetColor; p++, skipped++) ;

					// A row of only zeros gets length 0 and no bytes at all.
					if (skipped >= Width) // Consider this row blank.
					{
						rowCounts[i / Width] = 0;
						continue;
					}

					// Reset position to the start of the row.
					p = i;
					// The number of bytes written so far.
					uint written = 0;
					// Row byte count entry.
					uint rowBytes = 0;

					while (p < i + Width)
					{
						uint transCount;
						// Go forward while our target color is matched.
						for (transCount = 0; transCount < 0xFF && transCount < Width - written && Pixels[p] == targetColor; p++, transCount++) ;

						// We hit the end of the row, so there is nothing more to write.
						if (Width - written == transCount)
							break;

						// Update our written bytes number. No point writing transparent bytes.
						written += transCount;

						// Time to write how many non-transparent bytes there are.
						// This value works like transparency, only this time it's the number of non-transparent bytes.
						uint notEqualCount;
						// Both counts are capped at 255 so each fits in one byte; a longer run
						// continues in the next pair.
						for (notEqualCount = 0; notEqualCount < 0xFF && notEqualCount < Width - written && Pixels[p + notEqualCount] != targetColor; notEqualCount++) ;
						written += notEqualCount;

						// Write our two byte values.
						d.Write((byte)transCount);
						d.Write((byte)notEqualCount);

						// Write our not equal bytes.
						foreach (var pByte in Pixels.Skip((int)p).Take((int)notEqualCount))
							d.Write(pByte);

						// Seek forward.
						p += notEqualCount;
						rowBytes += notEqualCount + 2;
					}

					rowCounts[i / Width] = (short)rowBytes;
				}
			}
			else
			{
				// Without transparency, every row is written as literal runs of up to 255 bytes,
				// each with a zero skip. A 300-pixel row becomes 00 FF plus 255 bytes, then 00 2D
				// plus 45 bytes, for a row length of 304.
				List<byte> bytes = new List<byte>();
				for (int row = 0; row < Height; row++)
				{
					for (int col = 0; col < Width; col++)
					{
						bytes.Add(Pixels[row * Width + col]);

						if (bytes.Count == 255 || col == Width - 1)
						{
							d.Write((byte)0x00);
							d.Write((byte)bytes.Count);
							d.Write(bytes.ToArray());
							rowCounts[row] += (short)(bytes.Count + 2);

							bytes.Clear();
						}
					}
				}
			}

			// The row length table sits right after the 28-byte header.
			d.Position = 28;
			foreach (var i in rowCounts) d.Write(i);
			d.Position = 24;
			d.Write((int)d.Length);
		}

		protected override bool Read(DataStream d)
		{
			MagicNumber = d.ReadMagicNumber();
			if (d.ReadInt32() != 0)
				return false;

			OffsetX = d.ReadInt32();
			OffsetY = d.ReadInt32();
			Width = d.ReadInt32() - OffsetX;
			Height = d.ReadInt32() - OffsetY;
			// Rejects negative sizes and a pixel count too large for an int-indexed array.
			if (Width < 0 || Height < 0 || (long)Width * Height > int.MaxValue)
				return false;
			Pixels = new byte[Width * Height];

			// The stored total length must equal the chunk size.
			if (d.ReadUInt32() != d.Length)
				return false;

			if (28 + (long)Height * 2 > d.Length)
				return false;

			short[] rows = new short[Height];
			for (int i = 0; i < Height; i++)
			{
				rows[i] = d.ReadInt16();
			}

			for (int r = 0; r < Height; r++)
			{
				int written_x = 0;

				uint readLength = 0;
				while (readLength < rows[r])
				{
					int skip = d.ReadByte();
					// Any non-zero skip marks the image as using transparency, so Write compresses
					// it the same way.
					if (skip > 0) UsesTransparency = true;
					int len = d.ReadByte();
					if (skip < 0 || len < 0)
						return false;
					written_x += skip;
					// A run that would pass the row's right edge fails the whole read.
					if ((long)written_x + len > Width)
						return false;
					readLength += 2;

					foreach (var b in d.ReadBytes(len))
					{
						Pixels[r * Width + written_x] = b;
						written_x++;
					}

					readLength += (uint)len;
				}
			}

			return true;
		}
	}
}
