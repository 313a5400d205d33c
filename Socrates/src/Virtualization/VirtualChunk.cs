/*
 * Base class for chunks whose Data is built from typed properties instead of being held as raw
 * bytes. On construction it looks up its own runtime type in VirtualChunkFactory's registry to
 * take its Quad. Setting Data decompresses the bytes and parses them through the subclass's Read.
 * Reading Data runs the subclass's Write into a fresh stream each time, so the bytes always
 * reflect the current properties.
 */
using Socrates.Compression;
using Socrates.IO;

using System;
using System.Linq;

namespace Socrates.Virtualization
{
    /// <summary>
    /// A chunk that can be manipulated without the need of extra input.
    /// </summary>
    public abstract class VirtualChunk : Chunk
    {
        protected VirtualChunk()
        {
            // Every subclass needs a TargetQuadAttribute of its own, because the registry lookup
            // compares exact types; without one, construction throws.
            var typeMatch = VirtualChunkFactory.TypesWithTargetQuadAttribute.FirstOrDefault(t => t.Type == this.GetType());

            if (typeMatch == null)
                throw new Exception("VirtualChunk doesn't have TargetQuadAttribute");

            Quad = typeMatch.Attributes.Single().Quad;
            MagicNumber = Socrates.MagicNumber.Default;
        }

        /// <summary>
        /// The first four values of the data.
        /// </summary>
        public MagicNumber MagicNumber { get; set; }

        /// <summary>
        /// Defines method of reading a child chunk.
        /// </summary>
        /// <param name="d">Data stream.</param>
        /// <returns></returns>
        protected abstract bool Read(DataStream d);

        /// <summary>
        /// Defines method of writing a child chunk.
        /// </summary>
        /// <param name="d">Data stream.</param>
        protected abstract void Write(DataStream d);

        /// <summary>
        /// The chunk's data, usually zlib-compressed.
        /// </summary>
        public sealed override byte[] Data
        {
            // Builds new bytes on every access, so changes made to properties after a read are
            // included.
            get
            {
                using (var ds = new DataStream())
                {
                    Write(ds);

                    return ds.ToArray();
                }
            }
            // Assigning Data is the only path into Read.
            set
            {
                using (var ds = new DataStream(Compressor.Decompress(value)))
                {
                    // A failed read is only logged. The properties keep whatever Read assigned
                    // before it stopped, and no exception reaches the caller.
                    if (!Read(ds))
                        Console.WriteLine("{0} failed to read section.", this);
                }
            }
        }
    }
}
