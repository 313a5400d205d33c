/*
 * Thumbnail chunk that reads and writes exactly like an MBMP bitmap.
 */
using Socrates.Virtualization.Interfaces;

namespace Socrates.Virtualization
{
	[TargetQuad("THUM")]
    public class THUM : MBMP { }
}
