/*
 * Reads and writes a directory of stage entries, choosing the entry class from the type word that
 * follows each entry's ID.
 */
using Socrates.IO;

namespace Socrates.Virtualization {
    [TargetQuad("GGST")]
    public class GGST : DirectoryChunk<GgstEntry> {
        protected override GgstEntry ReadItem(DataStream d, uint length) {
            GgstEntry item;

            uint id = d.ReadUInt32();
            uint type = d.ReadUInt32();

            // Rewinds over the ID and type just peeked at, because each entry's own data includes
            // both.
            d.Position -= 8;

            switch (type) {
                case 0: item = new GgstActor(); break;
                case 2: item = new GgstTbox(); break;
                case 4: item = new GgstBackground(); break;

                default:
                    item = new GgstSimple();
                    break;
            }
            
            item.Data = d.ReadBytes((int)length);

            return item;
        }

        protected override void WriteItem(DataStream d, GgstEntry item) {
            d.Write(item.Data);
        }

        protected override uint DirectoryMarker { get; }  = 8;
    }
}
