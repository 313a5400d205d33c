/*
 * Reads and writes a movie collection file that, when its name ends in .VMM, is preceded by a
 * block listing expansions; otherwise only the inherited collection format is handled. That block
 * is the 6-character identifier, a 32-bit entry count, and a table of payload lengths and
 * length-prefixed names. Each non-empty payload then follows, framed by a 16-bit begin marker and
 * a 16-bit end marker. Read fills Expansions from the block before handing the rest of the stream
 * to the base reader. Write emits the block before the base writer, so the order of the two parts
 * is fixed.
 */
using System.IO;
using System.Collections.Generic;

namespace Socrates.IO
{
    public class v3dmmMovie : CollectionFile
    {
        public struct Expansion
        {
            public string Name { get; set; }
            public byte[] ZipData { get; set; }


            public Expansion(string name, uint length)
                : this()
            {
                Name = name;
                ZipData = new byte[length];
            }


            public override string ToString()
            {
                return string.Format("{0} - {1} bytes", Name, ZipData?.Length);
            }
        }


        private const string IDENTIFIER = "v3dmm\x1";
        private const ushort SECT_BEG = 0xBF0;
        private const ushort SECT_END = 0xEBFE;


        public List<Expansion> Expansions { get; private set; }


        /// <summary>
        /// A new movie starts with a single empty 3dmm expansion, which Write turns into a table
        /// entry of length 0 with no payload.
        /// </summary>
        public v3dmmMovie() : base()
        {
            Expansions = new List<Expansion>();
            Expansions.Add(new Expansion("3dmm", 0));
        }


        public v3dmmMovie(string path)
            : this()
        {
            Load(path);
        }


        /// <summary>
        /// Calls the base writer directly and skips the .VMM block, so the saved bytes are the
        /// inherited collection content alone, whatever FileName says.
        /// </summary>
        public void Extract3mm(string path)
        {
            using (var d = new DataStream())
            {
                base.Write(d);
                File.WriteAllBytes(path, d.ToArray());
            }
        }


        protected override void Read(DataStream d)
        {
            if (Path.GetExtension(FileName).ToUpperInvariant() == ".VMM")
            {
                // A wrong identifier returns at once, so neither the expansions nor the base
                // content are read, and the default expansion list stays.
                if (!d.Magic(new string(d.ReadChars(6)), IDENTIFIER))
                    return;

                uint numEntries = d.ReadUInt32();

                // every table entry takes at least 6 bytes (length + name length)
                if (numEntries > (d.Length - d.Position) / 6)
                    throw new EndOfStreamException();

                // Cleared only once the identifier and count have passed, so a rejected file keeps
                // the list it had.
                Expansions.Clear();
                long dataLength = 0;
                for (int i = 0; i < numEntries; i++)
                {
                    var length = d.ReadUInt32();
                    ushort strSize = d.ReadUInt16();
                    string expName = new string(d.ReadChars(strSize));

                    // The extra 4 bytes are the two 16-bit markers around each payload; e.g. a
                    // length of 100 needs 104 bytes after the table.
                    if (length > 0)
                        dataLength += length + 4L;
                    if (dataLength > d.Length - d.Position)
                        throw new EndOfStreamException();

                    Expansions.Add(new Expansion(expName, length));
                }

                // The second pass reads payloads in table order. A missing begin or end marker
                // stops reading there, leaving later entries sized but unfilled and skipping the
                // base content.
                for (int i = 0; i < numEntries; i++)
                {
                    var entry = Expansions[i];
                    if (entry.ZipData.Length > 0)
                    {
                        if (!d.Magic(d.ReadUInt16(), SECT_BEG))
                            return;

                        // Fills the array allocated in the first pass in place; its length fixes
                        // how many bytes lie between the markers.
                        d.Read(entry.ZipData, 0, entry.ZipData.Length);

                        if (!d.Magic(d.ReadUInt16(), SECT_END))
                            return;

                        Expansions[i] = entry;
                    }
                }
            }

            base.Read(d);
        }


        protected override void Write(DataStream d)
        {
            // The same extension test as Read decides whether the block is written, so a file
            // saved under another extension holds only the base content.
            if (Path.GetExtension(FileName).ToUpperInvariant() == ".VMM")
            {
                d.Write(IDENTIFIER.ToCharArray());

                uint numEntries = (uint)Expansions.Count;
                d.Write(numEntries);
                for (int i = 0; i < numEntries; i++)
                {
                    uint length = (uint)Expansions[i].ZipData.Length;
                    d.Write(length);
                    d.Write((ushort)Expansions[i].Name.Length);
                    d.Write(Expansions[i].Name.ToCharArray());
                }

                // Payloads follow the complete table and empty entries get no markers, mirroring
                // the two-pass reader.
                for (int i = 0; i < numEntries; i++)
                {
                    uint length = (uint)Expansions[i].ZipData.Length;
                    if (length > 0)
                    {
                        d.Write(SECT_BEG);
                        d.Write(Expansions[i].ZipData);
                        d.Write(SECT_END);
                    }
                }
            }

            base.Write(d);
        }
    }
}
