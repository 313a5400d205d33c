/*
 * Defines a text entry carrying one String, and a keyed variant that adds a uint Key to it.
 */
namespace Socrates.Virtualization
{
    /// <summary>
    /// IGSTEntry interface, used for IGSTStream and GSTEntry
    /// </summary>
    public interface IGSTEntry
    {
        string String { get; set; }
    }

    /// <summary>
    /// IGSTKeyEntry interface, used for GSTKeyStream and GSTKeyEntry
    /// </summary>
    public interface IGSTKeyEntry : IGSTEntry
    {
        uint Key { get; set; }
    }
}
