namespace Socrates.Compression
{
    /// <summary>
    /// Enum for the different compression types
    /// </summary>
    public enum CompressionType
    {
        /// <summary>
        /// No compression
        /// </summary>
        Uncompressed,
        /// <summary>
        /// KCDC compression
        /// </summary>
        Kcdc,
        /// <summary>
        /// Kcd2 compression
        /// </summary>
        Kcd2
    }
}
