/*
 * Reads and writes an actor event script as a directory of items. Each item begins with a 32-bit
 * event type that selects which AeEntry subclass parses the remainder.
 */
using System;

namespace Socrates.Virtualization {
    [TargetQuad("GGAE")]
    public class GGAE : DirectoryChunk<AeEntry> {
        protected override AeEntry ReadItem(IO.DataStream d, uint length) {
            AeEntry item;

            // The item length includes this four-byte type tag, so every body read below is length
            // - 4 bytes.
            ActorEventType type = (ActorEventType)d.ReadInt32();

            switch (type) {
                case ActorEventType.BeginPlacement:
                    item = new AePlacement();

                    break;

                case ActorEventType.ActionChange:
                    item = new AeActionChange();

                    break;

                case ActorEventType.CostumeChange:
                    item = new AeCostumeChange();

                    break;

                case ActorEventType.Stretch:
                    item = new AeStretch();
                    break;

                case ActorEventType.Scale:
                    item = new AeScale();
                    break;

                case ActorEventType.Translate:
                    item = new AeTranslate();
                    break;

                case ActorEventType.FreezeFrame:
                    item = new AeFreezeFrame();
                    break;

                case ActorEventType.ActionUnk:
                    item = new AeActionUnk();
                    break;

                case ActorEventType.EndPlacement:
                    item = new AeEndPlacement();
                    break;

                case ActorEventType.Rotation:
                    item = new AeRotation();
                    break;

                default:
                    // Unrecognised types are still kept, along with their body length, so the
                    // script can be rewritten without dropping them; a warning also goes to the
                    // console.
                    item = new AeSimple(type, (int)length - 4);
                    Console.WriteLine($"WARNING: Unknown Actor event has been read: {type}");
                    break;
            }

            item.Data = d.ReadBytes((int)length - 4);

            return item;
        }

        protected override void WriteItem(IO.DataStream d, AeEntry item) {
            // Writes the type tag first so the layout matches what ReadItem expects.
            d.Write((int)item.EventType);
            d.Write(item.Data);
        }
    }
}
