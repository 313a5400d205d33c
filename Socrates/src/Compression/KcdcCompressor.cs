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
            fixed (byte* inputPtr = input, segPtr = output)
            {
                //This will be our pointer to the input stream
                int inputIndex = 9;

                //And this our pointer to the output
                int currentByte = 0;

                int ptrOffs;
                int bitsAvl = 0;

                while (inputIndex < input.Length)
                {
                    //32-bit shifted value at input
                    ptrOffs = ReadInt32(inputPtr, input.Length, inputIndex) >> bitsAvl;

                    //if EOF block, break
                    if ((ptrOffs & EOF) == EOF)
                    {
                        break;
                    }

                    // Match classes start from a count of 2, or 3 for the far class; a literal is
                    // always exactly one byte.
                    int _length;
                    int _disp;
                    if ((ptrOffs & 0xF) == 0xF)
                    {
                        _length = 3;
                        _disp = ((ptrOffs >> 4) & 0xFFFFF) + 0x1000 + 0x200 + 0x40 + 0x01;
                        bitsAvl += 24;
                    }
                    else if ((ptrOffs & 7) == 7)
                    {
                        _length = 2;
                        _disp = ((ptrOffs >> 4) & 0xFFF) + 0x200 + 0x40 + 0x01;
                        bitsAvl += 16;
                    }
                    else if ((ptrOffs & 3) == 3)
                    {
                        _length = 2;
                        _disp = ((ptrOffs >> 3) & 0x1FF) + 0x40 + 0x01;
                        bitsAvl += 12;
                    }
                    else if ((ptrOffs & 1) == 1)
                    {
                        _length = 2;
                        _disp = ((ptrOffs >> 2) & 0x3F) + 0x01;
                        bitsAvl += 8;
                    }
                    else
                    {
                        _length = 1;
                        _disp = -1;
                        bitsAvl++;
                    }

                    if (bitsAvl >= 8)
                        while (bitsAvl >= 8)
                        {
                            inputIndex++;
                            bitsAvl -= 8;
                        }

                    // Re-read after the class so the literal byte or count code starts at bit 0.
                    ptrOffs = ReadInt32(inputPtr, input.Length, inputIndex) >> bitsAvl;

                    //if less than 0, this is raw data
                    if (_disp == -1)
                    {
                        // Literals need no alignment: the byte is the next eight bits wherever
                        // they fall.
                        if (currentByte >= output.Length)
                            throw new InvalidDataException("Compressed data is corrupt.");
                        segPtr[currentByte++] = (byte)(ptrOffs & 0xFF);
                        bitsAvl += 8;
                    }
                    else
                    {
                        //if greater than 0, refpack
                        int prefix = 0;
                        int prefix_bits = 1;
                        while (true)
                        {
                            int bits = (1 << prefix_bits) - 1;
                            if ((ptrOffs & bits) != bits)
                            {
                                _length += prefix + (ptrOffs >> prefix_bits & prefix);
                                bitsAvl += prefix_bits + prefix_bits - 1;
                                break;
                            }
                            prefix = bits;
                            prefix_bits++;
                        }

                        // With offset 5 and count 7, the copy overlaps its own output, repeating
                        // the last five bytes and then the first two of them again.
                        if (_disp > currentByte || _length > output.Length - currentByte)
                            throw new InvalidDataException("Compressed data is corrupt.");

                        //copy to output
                        for (int i = 0; i < _length; i++)
                            (segPtr + currentByte)[i] = *(segPtr + currentByte + i - _disp);
                        currentByte += _length;
                    }

                    // Consumed bits are folded into inputIndex after each token, keeping bitsAvl
                    // at 0–7.
                    if (bitsAvl >= 8)
                        while (bitsAvl >= 8)
                        {
                            inputIndex++;
                            bitsAvl -= 8;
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
