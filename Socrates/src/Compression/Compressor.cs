/*
 * Picks a decompressor from the first four bytes of a block. The KCDC and KCD2 tags go to their
 * own decompressors, and anything else, including null or short input, comes back unchanged.
 * Decompress relies on GetCompressionType for that detection.
 */
namespace Socrates.Compression
{
    public static class Compressor
    {
        public static byte[] Decompress(byte[] input)
        {
            CompressionType type = GetCompressionType(input);
            switch (type)
            {
                case CompressionType.Kcdc:
                    return KcdcCompressor.Decompress(input);
                case CompressionType.Kcd2:
                    return Kcd2Compressor.Decompress(input);
            }
            return input;
        }


        public static byte[] Compress(byte[] input, CompressionType compressionType)
        {
            return input;
        }


        public static CompressionType GetCompressionType(byte[] input)
        {
            // Input of 8 bytes or fewer counts as uncompressed even when it starts with a tag.
            if (input != null && input.Length > 8)
            {
                var s = new string(new[] {
                    (char)input[0], (char)input[1],
                    (char)input[2], (char)input[3]
                });

                if (s == "KCDC") return CompressionType.Kcdc;
                if (s == "KCD2") return CompressionType.Kcd2;
            }

            return CompressionType.Uncompressed;
        }
    }
}
