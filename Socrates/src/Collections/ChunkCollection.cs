/*
 * Keeps an ordered list of chunks together with an index keyed by Quad and then ID. Each index
 * entry records the chunk holding that key and every reference pointing at that key from chunks in
 * the collection. The collection stays subscribed to each chunk's key-change events and to its
 * ReferenceCollection's add and remove events. The matching handlers take a record out under the
 * old key before a change and put it back under the new key after it. An index entry lasts as long
 * as it has either a target or at least one reference.
 */
using Socrates.Virtualization;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Socrates.Collections
{
    /// <summary>
    /// Represents a collection of data chunks.
    /// </summary>
    public class ChunkCollection : Collection<Chunk>
    {
        /// <summary>
        /// A single index entry: Target is the chunk with this key, if any, and References lists
        /// who points here as (source Quad, source ID, RefID).
        /// </summary>
        internal class ChunkInfo
        {
            internal Chunk Target { get; set; }
            internal List<ReadOnlyReference> References { get; set; }
            internal ChunkInfo() => References = new List<ReadOnlyReference>();
        }

        public ChunkCollection() => ChunkDictionary = new Dictionary<Quad, Dictionary<uint, ChunkInfo>>();

        /// <summary>
        /// Builds fresh chunks instead of sharing the originals, because a chunk with a Container
        /// set is refused by InsertItem.
        /// </summary>
        public ChunkCollection(ChunkCollection collection) : this()
        {
            int i = 0;
            foreach (var c in collection)
            {
                // Uses the typed class when one exists for the Quad, so the copy gets typed
                // properties rather than raw bytes.
                var c2 = VirtualChunkFactory.Create(c.Quad) ?? new Chunk();
                c2.Quad = c.Quad;
                c2.ID = c.ID;
                c2.Mode = c.Mode;
                // References are rebuilt as new Reference objects, because each one belongs to a
                // single ReferenceCollection.
                foreach (var q in c.References.Select(r => new Reference(r.Quad, r.ID, r.RefID)))
                    c2.References.Add(q);
                c2.String = c.String;
                c2.CompressionType = c.CompressionType;
                // Data is copied last; for a typed chunk, setting Data parses the bytes into its
                // properties.
                c2.Data = c.Data;
                InsertItem(i++, c2);
            }
        }

        public TChunk Get<TChunk>(System.Predicate<TChunk> predicate) where TChunk : VirtualChunk =>
            Items.OfType<TChunk>().Where(c => predicate(c)).FirstOrDefault();

        public IEnumerable<TChunk> GetAll<TChunk>() where TChunk : VirtualChunk => Items.OfType<TChunk>();

        public IEnumerable<TChunk> GetAll<TChunk>(System.Predicate<TChunk> predicate) where TChunk : VirtualChunk =>
            Items.OfType<TChunk>().Where(c => predicate(c));

        /// <summary>
        /// Is false when other chunks only reference the key and no chunk holds it.
        /// </summary>
        public bool Exists(Quad quad, uint id) => GetChunkInfo(quad, id)?.Target != null;

        public Chunk Find(Quad quad, uint id) => GetChunkInfo(quad, id)?.Target;

        /// <summary>
        /// Takes the Quad from TChunk's own attribute and returns default if the type has none or
        /// the chunk under that key is of another type.
        /// </summary>
        public TChunk Find<TChunk>(uint id) where TChunk : VirtualChunk
        {
            var attr = (TargetQuadAttribute)typeof(TChunk).GetCustomAttributes(typeof(TargetQuadAttribute), false).SingleOrDefault();

            return attr == null ? default : GetChunkInfo(attr.Quad, id)?.Target as TChunk;
        }

        protected override void InsertItem(int index, Chunk item)
        {
            // A null chunk, or one already held by a collection, is ignored without an error.
            if (item == null || item.Container != null) return;
            base.InsertItem(index, item);

            item.Container = this;
            item.QuadOrIDChanging += Item_QuadOrIDChanging;
            item.QuadOrIDChanged += Item_QuadOrIDChanged;

            // Registers the chunk and its existing references in the index, the same work done
            // after a key change.
            Item_QuadOrIDChanged(item);
        }

        protected override void RemoveItem(int index)
        {
            var item = Items[index];

            base.RemoveItem(index);

            item.Container = null;
            item.QuadOrIDChanging -= Item_QuadOrIDChanging;
            item.QuadOrIDChanged -= Item_QuadOrIDChanged;

            // Takes the chunk and its references out of the index, using its current key.
            Item_QuadOrIDChanging(item);
        }

        protected override void ClearItems()
        {
            // Removes one at a time, so each chunk leaves the index and is released.
            while (Count > 0)
                RemoveItem(Count - 1);
        }

        /// <summary>
        /// Subscribes to the chunk's reference events. Item_QuadOrIDChanging unsubscribes each
        /// time, so the handlers are attached only once at a time.
        /// </summary>
        private void Item_QuadOrIDChanged(Chunk item)
        {
            item.References.Added += OnReferenceAddedToChunk;
            item.References.Removed += OnReferenceRemovedFromChunk;

            foreach (IReferenceInternal r in item.References)
                OnReferenceAddedToChunk(r);

            // Creates the entry if only references existed before, so references made before their
            // target joined find it.
            var info = GetOrCreateChunkInfo(item.Quad, item.ID);
            info.Target = item;
        }

        private void Item_QuadOrIDChanging(Chunk item)
        {
            item.References.Added -= OnReferenceAddedToChunk;
            item.References.Removed -= OnReferenceRemovedFromChunk;

            foreach (IReferenceInternal r in item.References)
                OnReferenceRemovedFromChunk(r);

            // Only the chunk the entry points at clears it: another chunk may have taken the key
            // since, and that chunk's removal may already have dropped the entry.
            var info = GetChunkInfo(item.Quad, item.ID);
            if (info?.Target != item) return;
            info.Target = null;

            ValidateChunkInfo(item.Quad, item.ID);
        }

        protected override void SetItem(int index, Chunk item)
        {
            if (item == null)
                return; // spec states attempting to set an item to null is an error, without being specific

            RemoveItem(index);
            InsertItem(index, item);
        }

        private void OnReferenceRemovedFromChunk(IReferenceInternal reference)
        {
            reference.Changing -= Reference_Changing;
            reference.Changed -= Reference_Changed;
            Reference_Changing(reference);
        }

        private void OnReferenceAddedToChunk(IReferenceInternal reference)
        {
            reference.Changing += Reference_Changing;
            reference.Changed += Reference_Changed;
            Reference_Changed(reference);
        }

        private void Reference_Changing(IReferenceInternal reference)
        {
            var info = GetChunkInfo(reference.Quad, reference.ID);

            // Matches on the owning chunk's current key and RefID, and removes the last matching
            // record, because the same source may point at the same target more than once.
            var index = info.References.FindLastIndex(r =>
                (string)r.Quad == (string)reference.Container.Owner.Quad && r.ID == reference.Container.Owner.ID && r.RefID == reference.RefID);

            info.References.RemoveAt(index);

            ValidateChunkInfo(reference.Quad, reference.ID);
        }

        private void Reference_Changed(IReferenceInternal reference)
        {
            // Records the reference under its target key; for example, MTRL 5 pointing at TMAP 7
            // with RefID 0 adds (MTRL, 5, 0) to entry [TMAP][7].
            var info = GetOrCreateChunkInfo(reference.Quad, reference.ID);

            info.References.Add(new ReadOnlyReference(reference.Container.Owner.Quad, reference.Container.Owner.ID, reference.RefID)
            {
                Collection = this
            });
        }

        internal ChunkInfo GetChunkInfo(Quad quad, uint id) => ChunkDictionary.ContainsKey(quad) && ChunkDictionary[quad].ContainsKey(id) ? ChunkDictionary[quad][id] : null;

        private ChunkInfo GetOrCreateChunkInfo(Quad quad, uint id)
        {
            ChunkInfo info;

            if (!ChunkDictionary.ContainsKey(quad))
            {
                info = new ChunkInfo();

                // The inner dictionary is created on first use of a Quad.
                ChunkDictionary.Add(quad, new Dictionary<uint, ChunkInfo>());
                ChunkDictionary[quad].Add(id, info);

                return info;
            }

            if (!ChunkDictionary[quad].ContainsKey(id))
            {
                info = new ChunkInfo();
                ChunkDictionary[quad].Add(id, info);
                return info;
            }

            return ChunkDictionary[quad][id];
        }

        private void RemoveChunkInfo(Quad quad, uint id)
        {
            if (!ChunkDictionary.ContainsKey(quad) || !ChunkDictionary[quad].ContainsKey(id)) return;

            ChunkDictionary[quad].Remove(id);

            // Empty inner dictionaries are dropped, so the outer dictionary only holds Quads that
            // are still in use.
            if (ChunkDictionary[quad].Count == 0)
                ChunkDictionary.Remove(quad);
        }

        private void ValidateChunkInfo(Quad quad, uint id)
        {
            var info = GetChunkInfo(quad, id);

            // An entry is dropped only when it has neither a target nor any references.
            if (info.Target == null && info.References.Count == 0)
                RemoveChunkInfo(quad, id);
        }

        private readonly Dictionary<Quad, Dictionary<uint, ChunkInfo>> ChunkDictionary;
    }
}
