/*
 * Describes an image as Width, Height and a Pixels byte array.
 */
namespace Socrates.Virtualization
{
    /// <summary>
    /// IPixelData interface
    /// </summary>
    public interface IPixelData
    {
        int Width { get; set; }
        int Height { get; set; }
        byte[] Pixels { get; set; }
    }
}
