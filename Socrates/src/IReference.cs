/*
 * Declares a public reference that resolves to a Chunk through Dereference, and an internal
 * extension that tracks its owning ReferenceCollection and raises events around changes.
 */
namespace Socrates
{
    /// <summary>
    /// IReference interface. Represents an object that references an object 
    /// </summary>
    public interface IReference
    {
        Quad Quad { get; set; }
        uint ID { get; set; }
        uint RefID { get; set; }
        bool IsReadOnly { get; }
        Chunk Dereference();
    }

    internal interface IReferenceInternal : IReference
    {
        Collections.ReferenceCollection Container { get; set; }

        event Delegates.ReferenceChangedCallback Changing;
        event Delegates.ReferenceChangedCallback Changed;
    }
}
