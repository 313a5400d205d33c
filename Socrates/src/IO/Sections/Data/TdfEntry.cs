/*
 * Holds a width and a height as two single-precision floats.
 */
namespace Socrates.IO.Sections.Data
{
    public class TdfEntry
    {
        public float Width { get; set; }
        public float Height { get; set; }
    }
}
