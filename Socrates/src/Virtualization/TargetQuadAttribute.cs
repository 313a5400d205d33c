/*
 * Marks a chunk class with the four-letter tag it handles, converting the string to a Quad when
 * the attribute is built.
 */
using System;

namespace Socrates.Virtualization
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    sealed class TargetQuadAttribute : Attribute
    {
        public TargetQuadAttribute(string quad)
        {
            Quad = quad;
        }

        public Quad Quad { get; }
    }
}
