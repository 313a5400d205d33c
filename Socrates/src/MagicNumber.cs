namespace Socrates
{
    /// <summary>
    /// The reference list format magic number, differs by number of references
    /// </summary>
    public enum MagicNumber
    {
        /// <summary>
        /// If the scene contains more than 256 references and uses FastDemangle
        /// </summary>
        Default = 0x03030001,
        /// <summary>
        /// If the scene contains more than 256 references and uses another demangler
        /// prior to FastDemangle (mainly for Japanese)
        /// </summary>
        Japanese = 0x05050001
    }
}
