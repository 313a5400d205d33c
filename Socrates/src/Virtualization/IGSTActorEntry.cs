/*
 * Extends a keyed text entry with actor fields: counts, target type and collection IDs, plus a
 * Quad and ID naming the target.
 */
namespace Socrates.Virtualization
{
    /// <summary>
    /// GSTActor interface
    /// </summary>
    public interface IGSTActorEntry : IGSTKeyEntry
    {
        uint Appearances { get; set; }
        uint TargetType { get; set; }
        uint CollectionID { get; set; }

        uint Unk1 { get; set; }
        Quad TargetQuad { get; set; }
        uint TargetID { get; set; }
    }
}
