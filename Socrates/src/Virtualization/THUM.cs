/*
 * Thumbnail chunk that reads and writes exactly like an MBMP bitmap.
 */

namespace Socrates.Virtualization
{
	[TargetQuad("THUM")]
    public class THUM : MBMP { }
}
