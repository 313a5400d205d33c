/*
 * Parses and rebuilds the v3dmm expansion header: a 6-byte prefix, a 32-bit entry count, and a
 * table of entries, each a 32-bit length, a 16-bit name length and one byte per name character.
 * After the table comes every non-empty entry's payload, in table order. Read checks counts and
 * lengths against the bytes that remain before allocating anything. It then reads the payloads in
 * a second pass, because they follow the whole table. Each Expansion.Data holds the declared
 * length plus four bytes, and Write subtracts those four again, so the length written matches the
 * length read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Socrates.IO
{
    public class v3dmmHeader
    {
        public class Expansion
        {
            public string Name { get; set; }
            public byte[] Data { get; set; }


            /// <summary>
            /// Sizes Data to the declared length; Read later replaces it with the stored bytes,
            /// which are four longer.
            /// </summary>
            public Expansion(uint length)
            {
                Data = new byte[length];
            }
        }


        private static Encoding w1252 = Encoding.GetEncoding(1252);

        public List<Expansion> Expansions { get; private set; }


        public v3dmmHeader()
        {
            Expansions = new List<Expansion>();
        }


        public static v3dmmHeader Read(Stream stream)
        {
            using (var data = new DataStream(stream))
                return Read(data);
        }


        public static v3dmmHeader Read(DataStream d)
        {
            var header = new v3dmmHeader();

            d.Position += 6; // skip identifier & version
            uint count = d.ReadUInt32();

            // every table entry takes at least 6 bytes (length + name length)
            if (count > (d.Length - d.Position) / 6)
                throw new EndOfStreamException();

            // Running total of payload bytes promised so far, each non-empty entry counting its
            // length plus 4; e.g. lengths 10 and 0 give 14. It is compared with the bytes left
            // after the entry just read, so an impossible length fails before its buffer is
            // allocated.
            long dataLength = 0;
            for (int i = 0; i < count; i++)
            {
                uint length = d.ReadUInt32();
                ushort nameLength = d.ReadUInt16();
                string name = new string(d.ReadChars(nameLength));

                if (length > 0)
                    dataLength += length + 4L;
                if (dataLength > d.Length - d.Position)
                    throw new EndOfStreamException();

                var exp = new Expansion(length);
                exp.Name = name;

                header.Expansions.Add(exp);
            }

            // Payloads follow the whole table, so they are read only once every entry is known; an
            // entry of length 10 takes 14 bytes here and empty entries take none.
            foreach (var exp in header.Expansions)
            {
                if (exp.Data.Length > 0)
                    exp.Data = d.ReadBytes(exp.Data.Length + 4);
            }

            return header;
        }


        public void Write(Stream stream)
        {
            using (var data = new DataStream())
            {
                Write(data);
                data.Position = 0;
                data.CopyTo(stream);
            }
        }


        /// <summary>
        /// Emits the 6-byte prefix and the count, then writes the table straight to d while
        /// collecting payloads in a memory buffer. That buffer is appended last, so the payloads
        /// land after the table as Read expects.
        /// </summary>
        private void Write(DataStream d)
        {
            d.Write("v3dmm".ToCharArray());
            d.Write((byte)0x01);
            d.Write((uint)Expansions.Count);

            using (var payloadStream = new BinaryWriter(new MemoryStream()))
            {
                foreach (var exp in Expansions)
                {
                    if (exp.Data.Length > 0)
                    {
                        // Data carries four bytes beyond the declared length, so 14 bytes of Data
                        // are written as length 10.
                        d.Write((uint)(exp.Data.Length - 4));
                        payloadStream.Write(exp.Data);
                    }
                    else
                        d.Write(0);

                    // The name length counts characters and each character is written as its low
                    // byte, matching the one-byte-per-char read in Read.
                    d.Write((ushort)exp.Name.Length);
                    d.Write(exp.Name.ToCharArray());
                }

                d.Write((payloadStream.BaseStream as MemoryStream).ToArray());
            }
        }
    }
}
