/*
 * Base for every actor script event, giving each one a fixed body length, its type tag, and the
 * frame range over which it applies.
 */
using Socrates.IO;

namespace Socrates.Virtualization {
    /// <summary>
    /// Represents a single actor performance event.
    /// </summary>
    public abstract class AeEntry : DataStreamObject {
        public abstract int ByteLength { get; }

        public abstract ActorEventType EventType { get; }

        /// <summary>
        /// Frame number versus current timeline, the action will change on.
        /// </summary>
        public int Begin { get; set; }

        public int End { get; set; }

        public override string ToString() {
            return $"{(int)EventType} at frame {Begin}";
        }
    }
}
