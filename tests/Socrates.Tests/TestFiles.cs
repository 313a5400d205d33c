/*
 * Helpers shared by the tests: bytes laid out with BinaryWriter (not the library's writers), a
 * bit packer for compressed streams, zips, and a small movie built through the library.
 */
using Ionic.Zip;
using Socrates.IO;
using Socrates.Virtualization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Socrates.Tests
{
    static class TestFiles
    {
        public static byte[] Bytes(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream))
                write(w);
            return stream.ToArray();
        }

        /// <summary>A 16.16 fixed-point value as stored.</summary>
        public static int Fx(double v) => (int)(v * 65536);

        /// <summary>A chunk type as stored: a little-endian number, so its characters reversed.</summary>
        public static void Tag(this BinaryWriter w, string tag) => w.Write(tag.Reverse().Select(c => (byte)c).ToArray());

        public static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            using (var zip = new ZipFile())
            using (var stream = new MemoryStream())
            {
                foreach (var e in entries)
                    zip.AddEntry(e.Name, e.Data);
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        public static byte[] Save(CollectionFile file, string extension = ".3cn")
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            try
            {
                file.SaveAs(path);
                return File.ReadAllBytes(path);
            }
            finally { File.Delete(path); }
        }

        public static CollectionFile Content(params Chunk[] chunks)
        {
            var file = new CollectionFile();
            foreach (var c in chunks)
                file.Add(c);
            return file;
        }

        public static Chunk Raw(string quad, uint id, params byte[] data) => new Chunk { Quad = quad, ID = id, Mode = 2, Data = data };

        public static v3dmmMovie.Expansion Expansion(string name, byte[] zip) => new v3dmmMovie.Expansion(name, 0) { ZipData = zip };

        /// <summary>
        /// A movie: MVIE > SCEN > (ACTR > GGAE, GGST, ACTR > TMPL > TDT). The first actor uses
        /// TMPL 7 and, through a costume change, MTRL 8; the GGST background is BKGD 9; the 3-D
        /// text uses TDF 11.
        /// </summary>
        public static v3dmmMovie Movie()
        {
            var movie = new v3dmmMovie();
            var mvie = new Chunk { Quad = "MVIE", ID = 1, Mode = 2, String = "Test movie", Data = new byte[] { 1, 2, 3, 4 } };
            mvie.References.Add(new Reference("SCEN", 10, 0));
            var scen = new SCEN { ID = 10, FrameCount = 30 };
            scen.References.Add(new Reference("ACTR", 20, 0));
            scen.References.Add(new Reference("ACTR", 21, 1));
            scen.References.Add(new Reference("GGST", 30, 1));
            var actor = new ACTR(7) { ID = 20, Key = 1, End = 30 };
            actor.References.Add(new Reference("GGAE", 40, 0));
            var events = new GGAE { ID = 40 };
            events.Add(new AeCostumeChange { TargetQuad = "MTRL", TargetID = 8, CollectionID = 2 });
            var ggst = new GGST { ID = 30 };
            ggst.Add(new GgstBackground { TargetQuad = "BKGD", TargetID = 9, CollectionId = 2 });
            var text = new ACTR(50) { ID = 21, Key = 2 };
            text.References.Add(new Reference("TMPL", 50, 0));
            var tmpl = new Chunk { Quad = "TMPL", ID = 50, Data = new byte[] { 9 } };
            tmpl.References.Add(new Reference("TDT ", 60, 0));
            var tdt = new TDT(11) { ID = 60 };
            foreach (var c in new Chunk[] { mvie, scen, actor, events, ggst, text, tmpl, tdt })
                movie.Add(c);
            return movie;
        }
    }

    /// <summary>Packs bits into bytes, first bit lowest, as the compressed streams are read.</summary>
    class Bits
    {
        private readonly List<bool> bits = new List<bool>();

        /// <summary>Appends the low count bits of value, lowest first.</summary>
        public Bits Put(long value, int count)
        {
            for (int i = 0; i < count; i++)
                bits.Add(((value >> i) & 1) == 1);
            return this;
        }

        /// <summary>The count code: n one bits, a zero, then n bits of value - (2^n - 1).</summary>
        public Bits Count(int value)
        {
            int n = 0;
            while (value >= (1 << (n + 1)) - 1)
                n++;
            return Put((1 << n) - 1, n).Put(0, 1).Put(value - ((1 << n) - 1), n);
        }

        /// <summary>A packed block: tag, big-endian unpacked size, a zero byte, the bits, 0xFF bytes.</summary>
        public byte[] Pack(string tag, int size)
        {
            var body = new byte[(bits.Count + 7) / 8];
            for (int i = 0; i < bits.Count; i++)
                if (bits[i])
                    body[i / 8] |= (byte)(1 << (i % 8));
            // The end: ones from where the bits stop, then whole 0xFF bytes.
            if (bits.Count % 8 != 0)
                body[body.Length - 1] |= (byte)(0xFF << (bits.Count % 8));
            return tag.Select(c => (byte)c)
                .Concat(new[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size, (byte)0 })
                .Concat(body).Concat(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }).ToArray();
        }
    }
}
