/*
 * Holds one chunk of a resource file: its four-character type and numeric ID, which together form
 * its key, plus its payload bytes, mode byte, text and compression type. Changes to the type or ID
 * are announced to internal listeners both before and after the field is written. The chunk's
 * outgoing references live in its own ReferenceCollection, and incoming references are looked up
 * through the ChunkCollection that holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Socrates {
    /// <summary>
    /// Defines a data block comprised of a 4-character quadruple and a UInt32 ID as well as virtual methods for raw byte data and
    /// string representation of the chunk.
    /// </summary>
    public class Chunk {
        private uint id;
        private Quad quad;

        /// <summary>
        /// Gets or sets the ChunkCollection object containing the chunk or null if the chunk is not in a ChunkCollection.
        /// </summary>
        public Collections.ChunkCollection Container { get; internal set; }

        /// <summary>
        /// Gets or sets a byte array representing the chunk's data.
        /// </summary>
        public virtual byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets the unique ID of the chunk.
        /// </summary>
        public uint ID { get { return id; } set { Set(ref id, value); } }

        /// <summary>
        /// Gets or sets the Sonic Books specific mode byte of the chunk.
        /// </summary>
        public byte Mode { get; set; }

        /// <summary>
        /// Gets or sets the 4-character ASCII quadruple of the chunk.
        /// </summary>
        public Quad Quad { get { return quad; } set { Set(ref quad, value); } }

        /// <summary>
        /// Computed on every read from the containing collection's record for the chunk's current
        /// Quad and ID, so it follows later changes instead of keeping a stored list.
        /// </summary>
        public IReference[] ReferencedBy => GetReferencedByCore();

        public Collections.ReferenceCollection References { get; }

        /// <summary>
        /// Gets or sets a string representation of the chunk.
        /// </summary>
        public string String { get; set; }

        public Compression.CompressionType CompressionType { get; set; }

        internal event Delegates.ChunkQuadOrIDChangedCallback QuadOrIDChanging;
        internal event Delegates.ChunkQuadOrIDChangedCallback QuadOrIDChanged;

        public Chunk() {
            this.References = new Collections.ReferenceCollection(this);
        }

        /// <summary>
        /// Raises QuadOrIDChanging while the old value is still in place and QuadOrIDChanged after
        /// the new one is stored, so a listener sees both keys; assigning an equal value raises
        /// neither event.
        /// </summary>
        private void Set<T>(ref T field, T value) {
            if (EqualityComparer<T>.Default.Equals(field, value) == false) {
                QuadOrIDChanging?.Invoke(this);
                field = value;
                QuadOrIDChanged?.Invoke(this);
            }
        }

        private IReference[] GetReferencedByCore() {
            IReference[] res = Container?.GetChunkInfo(Quad, ID).References.ToArray();
            // A chunk that is in no collection yields an empty array, never null.
            if (res == null) {
                res = new IReference[] { };
            }
            return res;
        }

        /// <summary>
        /// Returns a string representation of the chunk for debugging.
        /// </summary>
        /// <returns>The string representation of the chunk.</returns>
        public override string ToString() {
            return $"Chunk : [{Quad}, {ID}]";
        }
    }
}
