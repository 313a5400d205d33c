/*
 * Callback signatures for chunk quad-or-ID changes and for reference changes.
 */
namespace Socrates.Delegates
{
    internal delegate void ChunkQuadOrIDChangedCallback(Chunk chunk);
    internal delegate void ReferenceChangedCallback(IReferenceInternal reference);
}
