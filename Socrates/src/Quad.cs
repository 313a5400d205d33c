/*
 * Stores a four-character chunk type as a value type, with one field per character, built from
 * strings that are normalised to exactly four upper-case characters. Conversions to and from
 * string are implicit, so a literal such as "TMPL" can be assigned wherever a Quad is expected,
 * and sorting orders by the string form.
 */
using System;

namespace Socrates
{
    /// <summary>
    /// Represents a fixed-length ASCII string of 4 characters. Case-insensitive.
    /// </summary>
    public struct Quad : IComparable<Quad>
    {
        /// <summary>
        /// A default Quad, never passed through the constructor, holds four null characters.
        /// </summary>
        private char c0, c1, c2, c3;

        /// <summary>
        /// Returns the character at the indicies 0 to 3.
        /// </summary>
        /// <param name="index">The index of the character to return.</param>
        /// <returns>The <see cref="char"/> at the specified <paramref name="index"/>.</returns>
        public char this[int index]
        {
            get
            {
                if (index == 0) return c0;
                else if (index == 1) return c1;
                else if (index == 2) return c2;
                else if (index == 3) return c3;
                else throw new ArgumentOutOfRangeException();
            }
            // Writes the character as given; unlike the constructor it does not upper-case, so a
            // lower-case character set here stays lower-case and changes how the Quad compares and
            // prints.
            set
            {
                if (index == 0) c0 = value;
                else if (index == 1) c1 = value;
                else if (index == 2) c2 = value;
                else if (index == 3) c3 = value;
                else throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Initializes a <see cref="Quad"/> with the specified value.
        /// </summary>
        /// <param name="quad">The value of the current <see cref="Quad"/>. The lower case
        /// <paramref name="quad"/> will be converted to its upper case equivalent.</param>
        public Quad(string quad)
        {
            // Normalising first makes the four indexed reads below stay in range for any non-null
            // input.
            quad = Format(quad);

            c0 = quad[0];
            c1 = quad[1];
            c2 = quad[2];
            c3 = quad[3];
        }

        /// <summary>
        /// Returns the <see cref="string"/> representation of the <see cref="Quad"/>.
        /// </summary>
        /// <returns>The <see cref="string"/> value of the <see cref="Quad"/>.</returns>
        public override string ToString()
        {
            return new string(ToCharArray());
        }

        /// <summary>
        /// Returns an array containing the characters of the <see cref="Quad"/>.
        /// </summary>
        /// <returns>The <see cref="char"/> array.</returns>
        public char[] ToCharArray()
        {
            return new char[] { c0, c1, c2, c3 };
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates
        /// whether the current instance precedes, follows, or occurs in the same position in the sort order as the
        /// other object.
        /// </summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>A value that indicates the relative order of the objects being compared.</returns>
        public int CompareTo(Quad other)
        {
            // Orders by the four-character strings, so Quads made from "abc" and "ABC " compare as
            // equal.
            return string.Compare(ToString(), other.ToString());
        }

        private static string Format(string quad)
        {
            // Pads with spaces to at least four characters, keeps the first four and upper-cases
            // them invariantly: "ab" becomes "AB  " and "chunky" becomes "CHUN".
            return quad.PadRight(4).Substring(0, 4).ToUpperInvariant();
        }

        /// <summary>
        /// Defines an implicit conversion of the <see cref="Quad"/> value to a <see cref="string"/>.
        /// </summary>
        /// <param name="q">The <see cref="Quad"/> to convert to <see cref="string"/>.</param>
        public static implicit operator string(Quad q)
        {
            return q.ToString();
        }

        /// <summary>
        /// Defines an implicit conversion of the 4-character ASCII <see cref="string"/> to a <see cref="Quad"/>.
        /// </summary>
        /// <param name="q">The <see cref="string"/> to convert to <see cref="Quad"/>. The provided string will be
        /// automatically formatted to exactly the correct length.</param>
        public static implicit operator Quad(string q)
        {
            // Any length is accepted here because the constructor pads or truncates, so a mistyped
            // longer name silently loses its tail.
            return new Quad(q);
        }
    }
}
