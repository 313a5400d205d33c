/*
 * Reads and writes a chunk body made of a 20-byte header, the child entries one after another, and
 * then a directory of 8-byte (offset, size) pairs. The header holds the magic number, the child
 * count, the size of the child area, 0xffffffff and DirectoryMarker. Subclasses only convert
 * single children through ReadItem and WriteItem. This class handles the layout, and it fills or
 * drains the collection inherited from DirectoryChunkBase.
 */
using Socrates.Compression;

using Socrates.IO;

using System;


namespace Socrates.Virtualization
{
    /// <summary>
    /// A chunk containing a directory of child chunks.
    /// </summary>
    /// <typeparam name="T">Type of child chunk.</typeparam>
    public abstract class DirectoryChunk<T> : DirectoryChunkBase<T>
    {
        /// <summary>
        /// Gets the directory marker stored at the end of the DirectoryChunk
        /// directory. Usually, this is 0x00000014, or the value returned by
        /// the base DirectoryChunk class.
        /// </summary>
        protected virtual uint DirectoryMarker { get; } = 0x14;

        /// <summary>
        /// Defines method of reading a child chunk.
        /// </summary>
        /// <param name="d">Data stream.</param>
        /// <param name="length">Child entry length.</param>
        protected abstract T ReadItem(DataStream d, uint length);

        /// <summary>
        /// Defines method of writing a child chunk.
        /// </summary>
        /// <param name="d">Data stream.</param>
        /// <param name="item">Entry to write.</param>
        protected abstract void WriteItem(DataStream d, T item);

        /// <summary>
        /// Do not call. Called when DirectoryChunkBase.Data is set.
        /// </summary>
        /// <param name="d">Data stream.</param>
        /// <returns>success</returns>
        protected sealed override bool Read(DataStream d)
        {
            if (d.Length < 20) // is DirectoryChunk big enough?
                return false;

            this.MagicNumber = d.ReadMagicNumber();

            var count = d.ReadUInt32();
            var totalSize = d.ReadUInt32();
            // The directory starts right after the child area; for example, totalSize 100 puts it
            // at 120, and two entries then need Length of at least 136.
            var dirPos = (long)totalSize + 0x14;

            if (dirPos > d.Length || d.ReadUInt32() != 0xffffffff || d.ReadUInt32() != DirectoryMarker)
                return false;

            if ((long)count * 8 > d.Length - dirPos) // does the directory fit in the data?
                return false;

            // Existing children are cleared only after the header checks pass, so a rejected
            // header leaves the collection untouched.
            Clear();

            for (var i = 0; i < count; i++)
            {
                // Each directory entry is reached by seeking, because ReadItem moves the stream
                // position.
                d.Position = dirPos + i * 8;

                var childPos = d.ReadUInt32();
                var childSize = d.ReadUInt32();

                // Stored offsets are counted from the end of the header; an entry (10, 30) is read
                // from position 30 and needs Length of at least 60.
                if ((long)childPos + 0x14 + childSize > d.Length)
                    return false;

                d.Position = childPos + 0x14;

                var childChunk = ReadItem(d, childSize);

                // A null child or an out-of-range entry rejects the whole body, but children added
                // before it stay in the collection.
                if (childChunk == null)
                    return false;

                Add(childChunk);
            }

            return true;
        }

        /// <summary>
        /// Do not call. Called when DirectoryChunkBase.Data is accessed.
        /// </summary>
        /// <param name="d">Data stream.</param>
        protected sealed override void Write(DataStream d)
        {
            // Reserves the header as zeros, so the children start at 20; the real header is
            // written last, once the count and sizes are known.
            d.Write(new byte[20]);

            var offsets = new uint[this.Count];
            var sizes = new uint[this.Count];

            for (var i = 0; i < Count; i++)
            {
                offsets[i] = (uint)d.Position;
                WriteItem(d, this[i]);
                // Each size is measured from how far WriteItem moved the stream, so WriteItem
                // needs no length of its own.
                sizes[i] = (uint)d.Position - offsets[i];
            }

            // Taken before the directory is appended, so the length equals the child area;
            // children of 10 and 6 bytes give 16, and Read then finds the directory at 36.
            var totalSize = (uint)d.Length - 20;

            for (var i = 0; i < this.Count; i++)
            {
                // Offsets are stored relative to the end of the header, giving entries (0, 10) and
                // (10, 6) in that example.
                d.Write(offsets[i] - 0x14);
                d.Write(sizes[i]);
            }

            // Returning to the start overwrites the placeholder header; the stream length stays at
            // the full size.
            d.Position = 0;
            d.Write(MagicNumber);
            d.Write((uint)this.Count);
            d.Write(totalSize);
            d.Write(0xffffffff);
            d.Write(this.DirectoryMarker);
        }
    }
}
