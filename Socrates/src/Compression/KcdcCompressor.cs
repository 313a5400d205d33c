/*
 * Unpacks a second bit-level LZ format with the same nine-byte header, end marker and offset
 * classes as Kcd2Compressor, but a different token order. Here the class comes first, a literal is
 * one zero bit plus eight raw bits, and only matches carry a count prefix code. Decompress keeps a
 * byte index and a 0–7 bit offset and re-reads four bytes after each field through ReadInt32.
 */
using System.IO;

namespace Socrates.Compression
{
    internal static class KcdcCompressor
    {
        private const int EOF = 0xFFFFFF;

        /// <summary>
        /// Sizes the output from the big-endian value in bytes 4–7 and decodes from byte 9; throws
        /// InvalidDataException when a literal or copy would pass the end of the output or reach
        /// before its start.
        /// </summary>
        public static unsafe byte[] Decompress(byte[] input)
        {
            //Get the decompressed length
            var segmentLength = input[7] | (input[6] << 8) | (input[5] << 16) | (input[4] << 24);

            //And create the output array
            var output = new byte[segmentLength];

            //These will be our pointers
            fixed (byte* inputPtr = input, outputPtr = output)
            {
                //This will be our pointer to the input stream
                int inputIndex = 9;

                //And this our pointer to the output
                int currentByte = 0;

                int nextBits;
                int bitOffset = 0;

                while (inputIndex < input.Length)
                {
                    //32-bit shifted value at input
                    nextBits = ReadInt32(inputPtr, input.Length, inputIndex) >> bitOffset;

                    //if EOF block, break
                    if ((nextBits & EOF) == EOF)
                    {
                        break;
                    }

                    // Match classes start from a count of 2, or 3 for the far class; a literal is
                    // always exactly one byte.
                    int length;
                    int offset;
                    if ((nextBits & 0xF) == 0xF)
                    {
                        length = 3;
                        offset = ((nextBits >> 4) & 0xFFFFF) + 0x1000 + 0x200 + 0x40 + 0x01;
                        bitOffset += 24;
                    }
                    else if ((nextBits & 7) == 7)
                    {
                        length = 2;
                        offset = ((nextBits >> 4) & 0xFFF) + 0x200 + 0x40 + 0x01;
                        bitOffset += 16;
                    }
                    else if ((nextBits & 3) == 3)
                    {
                        length = 2;
                        offset = ((nextBits >> 3) & 0x1FF) + 0x40 + 0x01;
                        bitOffset += 12;
                    }
                    else if ((nextBits & 1) == 1)
                    {
                        length = 2;
                        offset = ((nextBits >> 2) & 0x3F) + 0x01;
                        bitOffset += 8;
                    }
                    else
                    {
                        length = 1;
                        offset = -1;
                        bitOffset++;
                    }

                    while (bitOffset >= 8)
                    {
                        inputIndex++;
                        bitOffset -= 8;
                    }

                    // Re-read after the class so the literal byte or count code starts at bit 0.
                    nextBits = ReadInt32(inputPtr, input.Length, inputIndex) >> bitOffset;

                    //if less than 0, this is raw data
                    if (offset == -1)
                    {
                        // Literals need no alignment: the byte is the next eight bits wherever
                        // they fall.
                        if (currentByte >= output.Length)
                            throw new InvalidDataException("Compressed data is corrupt.");
                        outputPtr[currentByte++] = (byte)(nextBits & 0xFF);
                        bitOffset += 8;
                    }
                    else
                    {
                        //if greater than 0, refpack
                        int prefix = 0;
                        int prefix_bits = 1;
                        while (true)
                        {
                            int bits = (1 << prefix_bits) - 1;
                            if ((nextBits & bits) != bits)
                            {
                                length += prefix + (nextBits >> prefix_bits & prefix);
                                bitOffset += prefix_bits + prefix_bits - 1;
                                break;
                            }
                            prefix = bits;
                            prefix_bits++;
                        }

                        // With offset 5 and count 7, the copy overlaps its own output, repeating
                        // the last five bytes and then the first two of them again.
                        if (offset > currentByte || length > output.Length - currentByte)
                            throw new InvalidDataException("Compressed data is corrupt.");

                        //copy to output
                        for (int i = 0; i < length; i++)
                            (outputPtr + currentByte)[i] = *(outputPtr + currentByte + i - offset);
                        currentByte += length;
                    }

                    // Consumed bits are folded into inputIndex after each token, keeping bitOffset
                    // at 0–7.
                    while (bitOffset >= 8)
                    {
                        inputIndex++;
                        bitOffset -= 8;
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Same bounded four-byte read as in Kcd2Compressor: zeros stand in for bytes past the end.
        /// </summary>
        private static unsafe int ReadInt32(byte* ptr, int length, int index)
        {
            if (index + 4 <= length)
                return *((int*)(ptr + index));
            int value = 0;
            for (int b = 0; b < 4 && index + b < length; b++)
                value |= ptr[index + b] << (8 * b);
            return value;
        }
    }
}
