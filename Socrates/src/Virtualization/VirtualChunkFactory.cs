/*
 * Maps a chunk Quad to the VirtualChunk subclass that handles it. A static constructor builds a
 * Parallel LINQ query over all types in this assembly that carry TargetQuadAttribute. Create
 * searches that query for a matching Quad and instantiates the type it finds. The VirtualChunk
 * constructor uses the same query to find its own Quad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Socrates.Virtualization
{
    /// <summary>
    /// Creates a virtual chunk given a Quad.
    /// </summary>
    public static class VirtualChunkFactory
    {
        internal class TypeWithAttributes
        {
            public IEnumerable<TargetQuadAttribute> Attributes { get; set; }
            public Type Type { get; set; }
        }

        internal static readonly ParallelQuery<TypeWithAttributes> TypesWithTargetQuadAttribute;

        static VirtualChunkFactory()
        {
            var assembly = Assembly.GetAssembly(typeof(VirtualChunkFactory));

            // A LINQ query is deferred, so this stores the query itself rather than a list; each
            // FirstOrDefault over it rescans the assembly's types.
            TypesWithTargetQuadAttribute =
                from t in assembly.GetTypes().AsParallel()
                let attributes = t.GetCustomAttributes(typeof(TargetQuadAttribute), true)
                where attributes != null && attributes.Length > 0
                select new TypeWithAttributes
                {
                    Type = t,
                    Attributes = attributes.Cast<TargetQuadAttribute>()
                };
        }

        /// <summary>
        /// Creates a virtual chunk given a quad.
        /// </summary>
        /// <param name="quad">Quad.</param>
        /// <returns>Virtual chunk, or default.</returns>
        public static VirtualChunk Create(Quad quad)
        {
            // Quads are compared by their string form.
            var type = TypesWithTargetQuadAttribute.FirstOrDefault(t =>
                t.Attributes.Any(a => (string)a.Quad == (string)quad))?.Type;

            if (type == null)
                return null;

            // Activator.CreateInstance needs a public parameterless constructor, which TMAP
            // provides by defaulting to 1×1.
            return (VirtualChunk)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Skips the Quad lookup, but the VirtualChunk constructor still requires the type to carry
        /// the attribute.
        /// </summary>
        public static TVirtualChunk Create<TVirtualChunk>() where TVirtualChunk : VirtualChunk => Activator.CreateInstance<TVirtualChunk>();
    }
}
