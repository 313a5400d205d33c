/*
 * Tests the chunk index of ChunkCollection and the two-way links between references and the chunks
 * they name. Each test starts from the same Family: one parent chunk with three references, two of
 * which resolve to MTRL chunks and one of which resolves to nothing. The tests cover lookup by key
 * and type, lookup by RefID, sorting, changing a key after insertion, editing references, and
 * copying, and they check that each target's ReferencedBy list follows every change.
 */
using Socrates.Collections;
using Socrates.Virtualization;
using System.Linq;
using Xunit;

namespace Socrates.Tests
{
    public class ChunkCollectionTests
    {
        /// <summary>MVIE 1 points at MTRL 5 (RefID 0), MTRL 6 (RefID 0) and TMAP 2 (RefID 1).</summary>
        static (ChunkCollection All, Chunk Parent, MTRL Child) Family()
        {
            var all = new ChunkCollection();
            var parent = TestFiles.Raw("MVIE", 1);
            var child = new MTRL { ID = 5, PalIndex = 3 };
            parent.References.Add(new Reference("TMAP", 2, 1));
            parent.References.Add(new Reference("MTRL", 6, 0));
            // References are added in reverse key order, so First() is TMAP 2 and Last() is MTRL
            // 5. The tests below rely on this order.
            parent.References.Add(new Reference("MTRL", 5, 0));
            all.Add(parent);
            all.Add(child);
            all.Add(new MTRL { ID = 6 });
            return (all, parent, child);
        }

        [Fact]
        public void FindsChunksByKeyAndType()
        {
            var (all, parent, child) = Family();

            // The lowercase quad still finds MTRL 5.
            Assert.Same(child, all.Find("mtrl", 5));
            Assert.Same(child, all.Find<MTRL>(5));
            Assert.Null(all.Find<TMAP>(5));
            Assert.Null(all.Find<MTRL>(1));
            Assert.True(all.Exists("MVIE", 1));
            // TMAP 2 is referenced but held by no chunk.
            Assert.False(all.Exists("TMAP", 2));
            Assert.Null(parent.References.First().Dereference());
            Assert.Same(child, all.Get<MTRL>(m => m.PalIndex == 3));
            // Collection lookups return chunks in insertion order (5, 6), while the reference
            // lookup below returns them in reference order (6, 5).
            Assert.Equal(new uint[] { 5, 6 }, all.GetAll<MTRL>().Select(m => m.ID));
            Assert.Equal(new uint[] { 6 }, all.GetAll<MTRL>(m => m.PalIndex == 0).Select(m => m.ID));
            Assert.Equal(new uint[] { 6, 5 }, parent.References.GetAll<MTRL>().Select(m => m.ID));
            Assert.Same(child, parent.References.Get<MTRL>(m => m.ID == 5));
        }

        [Fact]
        public void ReferencesGetByRefIDAndSort()
        {
            var (all, parent, child) = Family();
            all.Add(new TMAP { ID = 2 });

            // Both MTRL references have RefID 0, so Get returns the first one in reference order,
            // which is MTRL 6 and not MTRL 5.
            Assert.Equal(6u, parent.References.Get<MTRL>(0).ID);
            Assert.Equal(2u, parent.References.Get<TMAP>(1).ID);
            Assert.Null(parent.References.Get<TMAP>(0));

            parent.References.Sort();
            // Sort orders by quad, then ID, then RefID.
            Assert.Equal(new[] { "MTRL 5 0", "MTRL 6 0", "TMAP 2 1" }, parent.References.Select(r => $"{r.Quad} {r.ID} {r.RefID}"));
            // The index is unchanged by sorting.
            Assert.Same(parent, child.ReferencedBy.Single().Dereference());
        }

        [Fact]
        public void KeyChangesMoveTheIndexEntryAndItsReferences()
        {
            var (all, parent, child) = Family();

            // Changing the ID re-keys the chunk in the index. The parent still points at MTRL 5,
            // so the link breaks and ReferencedBy becomes empty.
            child.ID = 7;
            Assert.Null(all.Find("MTRL", 5));
            Assert.Same(child, all.Find("MTRL", 7));
            Assert.Empty(child.ReferencedBy);
            Assert.Null(parent.References.Last().Dereference());

            // Editing the reference's ID to match the new key restores the link in both
            // directions.
            parent.References.Last().ID = 7;
            Assert.Same(child, parent.References.Last().Dereference());
            Assert.Equal(1u, child.ReferencedBy.Single().ID);

            // Changing the parent's key updates the back-link entry held by the child. That entry
            // is read-only and throws if written.
            parent.Quad = "SCEN";
            parent.ID = 9;
            var by = child.ReferencedBy.Single();
            Assert.Equal(("SCEN", 9u), ((string)by.Quad, by.ID));
            Assert.Same(parent, by.Dereference());
            Assert.Throws<System.Data.ReadOnlyException>(() => by.ID = 1);

            // Removing a chunk also removes the back links that its references created.
            all.Remove(parent);
            Assert.Empty(child.ReferencedBy);
            Assert.False(all.Exists("SCEN", 9));

            // Two chunks under one key can both be removed.
            var other = all.Find<MTRL>(6);
            child.ID = 6;
            all.Remove(child);
            all.Remove(other);
            Assert.False(all.Exists("MTRL", 6));
        }

        [Fact]
        public void RemovingOrReplacingAReferenceUpdatesItsTarget()
        {
            var (all, parent, child) = Family();
            var other = all.Find<MTRL>(6);

            // Index 1 is MTRL 6, so only that chunk loses its back link.
            parent.References.RemoveAt(1);
            Assert.Empty(other.ReferencedBy);
            Assert.Single(child.ReferencedBy);

            // After the removal, index 1 holds MTRL 5. Replacing it moves the link from MTRL 5 to
            // MTRL 6, which now carries RefID 4.
            parent.References[1] = new Reference("MTRL", 6, 4);
            Assert.Empty(child.ReferencedBy);
            Assert.Equal(4u, other.ReferencedBy.Single().RefID);

            parent.References.Remove(parent.References[1]);
            Assert.Empty(other.ReferencedBy);

            parent.References.Clear();
            Assert.Empty(child.ReferencedBy);
            // Clearing the collection detaches its chunks, so Container becomes null.
            all.Clear();
            Assert.False(all.Exists("MTRL", 5));
            Assert.Null(child.Container);
        }

        [Fact]
        public void CopyGivesTypedIndependentChunks()
        {
            var (all, parent, child) = Family();
            // The copy constructor builds new chunks of the same typed classes and relinks
            // references among the copies. Editing the copy must leave the original's keys, index
            // and references untouched.
            var copy = new ChunkCollection(all);

            var copied = Assert.IsType<MTRL>(copy.Find("MTRL", 5));
            Assert.NotSame(child, copied);
            Assert.Equal(3, copied.PalIndex);
            Assert.Same(copy.Find("MVIE", 1), copied.ReferencedBy.Single().Dereference());

            copied.ID = 8;
            copy.Find("MVIE", 1).References.Clear();
            Assert.Same(child, all.Find("MTRL", 5));
            Assert.Same(parent, child.ReferencedBy.Single().Dereference());
            Assert.Equal(3, parent.References.Count);
        }
    }
}
