/*
 * Holds a Width-by-Height grid of one-byte pixels and converts it to and from a chunk body. The
 * body is a 20-byte header followed by the pixel bytes. The header holds the magic number, the
 * width twice, a fixed value, the height and two reserved ints that are kept as read. Rows are
 * stored in reverse order, so both Read and Write flip them, and Pixels holds the rows in the
 * opposite order to the stored data.
 */
using Socrates.Compression;
using Socrates.IO;
using System.Linq;
using System.Collections.Generic;

namespace Socrates.Virtualization
{
    [TargetQuad("TMAP")]
    public class TMAP : VirtualChunk, IPixelData
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int _Reserved1 { get; set; }
        public int _Reserved2 { get; set; }
        public byte[] Pixels { get; set; }

        public TMAP() : this(1, 1) { }
        public TMAP(int width, int height)
        {
            Width = width;
            Height = height;
            // Pixels must keep exactly Width * Height bytes, because Write slices it one row at a
            // time with GetRange, and that throws if the array is shorter.
            Pixels = new byte[width * height];
        }

        protected override void Write(DataStream d)
        {
            d.Write(MagicNumber);
            d.Write((short)Width);
            d.Write((short)0x203);
            d.Write(_Reserved1);
            d.Write((short)Width);
            d.Write((short)Height);
            d.Write(_Reserved2);
            var pix = new List<byte>(Pixels);
            var newpix = new List<byte>();
            // Walks the rows from last to first; for example, Width 2, Height 3 and Pixels [a b c
            // d e f] are written as [e f c d a b].
            for (int i = Height - 1; i >= 0; i--)
                newpix.AddRange(pix.GetRange(i * Width, Width));
            d.Write(newpix.ToArray());
        }

        protected override bool Read(DataStream d)
        {
            if (d.Length < 20) return false;
            MagicNumber = d.ReadMagicNumber();
            Width = d.ReadInt16();
            if (!d.Magic<int>(d.ReadInt16(), 0x203, 3)) return false;
            // appears to be unused
            _Reserved1 = d.ReadInt32();
            // The width is stored twice, and a body whose two copies differ is rejected.
            if (Width != d.ReadInt16()) return false;
            Height = d.ReadInt16();
            // appears to be unused
            _Reserved2 = d.ReadInt32();
            // Only checks that enough bytes follow the 20-byte header; any extra trailing bytes
            // are ignored.
            if (Width * Height > d.Length - 20) return false;
            var newpix = new List<byte>(d.ReadBytes(Width * Height));
            var pix = new List<byte>();
            for (int i = Height - 1; i >= 0; i--)
                pix.AddRange(newpix.GetRange(i * Width, Width));
            Pixels = pix.ToArray();
            return true;
        }
    }
}
