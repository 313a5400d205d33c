/*
 * Unpacks and packs a bit-level LZ format in which every token starts with a variable-length
 * count, followed by either a literal-run flag or a back-reference class with its offset.
 * Decompress reads a nine-byte header whose bytes 4–7 give the output size big-endian. It then
 * walks the bit stream with a byte index plus a bit offset (bitOffset), re-reading four bytes
 * through ReadInt32 after every field. Compress looks back through earlier input for repeats and
 * ORs the same kinds of fields into a zeroed buffer. It finishes with the header and a run of 0xFF
 * bytes that Decompress treats as the end.
 */
using System;
using System.IO;

namespace Socrates.Compression
{
    internal static class Kcd2Compressor
    {
        /// <summary>
        /// Checked at the start of every token: when the 24 bits at the current bit position are
        /// all ones, decoding stops.
        /// </summary>
        private const int EOF = 0xFFFFFF;

        /// <summary>
        /// Sizes the output from the big-endian value in bytes 4–7 and decodes from byte 9; bytes
        /// 0–3 and 8 are not read, and input shorter than eight bytes throws
        /// IndexOutOfRangeException on the header read. Each token is a count prefix code, then a
        /// class: 1111 far match, 0111, 011 or 01 nearer matches, or a single 0 for a literal run.
        /// Throws InvalidDataException when a run or copy would leave either buffer; if the end
        /// marker comes early, the rest of the output stays zero.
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

                // Holds the next stream bits with the current field at bit 0; it is re-read after
                // each field rather than shifted further, so a 24-bit field always fits.
                int nextBits;
                // Bit offset inside input[inputIndex], kept at 0–7 by moving whole bytes into
                // inputIndex after each field.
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

                    // The count is a prefix code: n one-bits, a zero, then n extra bits, decoding
                    // to 2^n − 1 plus the extra bits. For example, bits 1,0,1 give 1 + 1 = 2 in
                    // three bits, while a leading 0 gives 0 in one bit.
                    int length = 0;
                    int offset;
                    int prefix = 1;
                    while (true)
                    {
                        // bits has prefix ones; when they are not all set, the zero at bit prefix
                        // − 1 ends the run of ones.
                        int bits = (1 << prefix) - 1;
                        if ((nextBits & bits) != bits)
                        {
                            // length is already 2^(prefix−1) − 1 here, so it acts both as the
                            // base and as the mask for the prefix − 1 extra bits.
                            length += nextBits >> prefix & length;
                            // Consumes prefix − 1 ones, the zero and prefix − 1 extra bits.
                            bitOffset += prefix + prefix - 1;
                            break;
                        }
                        length = bits;
                        prefix++;
                    }

                    // Folds whole bytes into inputIndex so bitOffset stays below 8 and the next
                    // four-byte read still covers a 24-bit field.
                    while (bitOffset >= 8)
                    {
                        inputIndex++;
                        bitOffset -= 8;
                    }

                    nextBits = ReadInt32(inputPtr, input.Length, inputIndex) >> bitOffset;

                    // Classes are tested from the longest all-ones pattern down, so 1111 must come
                    // before 111, 11 and 1. The biases make the classes cover offsets 1–64,
                    // 65–576, 577–4672 and 4673 upward without overlap; for example, class 01 with
                    // field 4 gives offset 5. Only the far class adds 3 to the count; the others
                    // add 2.
                    if ((nextBits & 0xF) == 0xF)
                    {
                        length += 3;
                        offset = ((nextBits >> 4) & 0xFFFFF) + 0x1000 + 0x200 + 0x40 + 0x01;
                        bitOffset += 24;
                    }
                    else if ((nextBits & 7) == 7)
                    {
                        length += 2;
                        offset = ((nextBits >> 4) & 0xFFF) + 0x200 + 0x40 + 0x01;
                        bitOffset += 16;
                    }
                    else if ((nextBits & 3) == 3)
                    {
                        length += 2;
                        offset = ((nextBits >> 3) & 0x1FF) + 0x40 + 0x01;
                        bitOffset += 12;
                    }
                    else if ((nextBits & 1) == 1)
                    {
                        length += 2;
                        offset = ((nextBits >> 2) & 0x3F) + 0x01;
                        bitOffset += 8;
                    }
                    else
                    {
                        // A single zero bit marks a literal run; -1 keeps it apart from match
                        // offsets, which are at least 1.
                        offset = -1;
                        bitOffset++;
                    }

                    while (bitOffset >= 8)
                    {
                        inputIndex++;
                        bitOffset -= 8;
                    }

                    // Re-read so the literal bytes and any split byte are taken relative to the
                    // new bit offset.
                    nextBits = ReadInt32(inputPtr, input.Length, inputIndex) >> bitOffset;
                    if (offset == -1)
                    {
                        // On a byte boundary the run is count + 1 raw bytes copied straight from
                        // the input, and the next token starts at the following byte.
                        if (bitOffset == 0)
                        {
                            length++;
                            if (length > output.Length - currentByte || length > input.Length - inputIndex)
                                throw new InvalidDataException("Compressed data is corrupt.");
                            for (int i = 0; i < length; i++)
                                (outputPtr + currentByte)[i] = inputPtr[inputIndex++];
                        }
                        else
                        {
                            // Off a byte boundary the run still yields count + 1 bytes, but the
                            // last is split. With bitOffset 3, its low five bits are the unused top
                            // bits of the current byte, and its high three bits are the low bits
                            // of the byte after the whole-byte copy.
                            int bitsLeft = bitOffset % 8;
                            int curByte = nextBits & ((1 << (8 - bitsLeft)) - 1);
                            inputIndex++;
                            if (length + 1 > output.Length - currentByte || length + 1 > input.Length - inputIndex)
                                throw new InvalidDataException("Compressed data is corrupt.");
                            for (int i = 0; i < length; i++)
                                (outputPtr + currentByte)[i] = inputPtr[inputIndex++];
                            // inputIndex stays on the byte that supplied these high bits and
                            // bitOffset is unchanged, so the next token begins right after them.
                            curByte |= (inputPtr[inputIndex] & ((1 << bitsLeft) - 1)) << (8 - bitsLeft);
                            (outputPtr + currentByte)[length] = (byte)curByte;
                            length++;
                        }
                    } 
                    else
                    {
                        // offset may be smaller than length; the byte-by-byte copy then re-reads
                        // bytes it has just written, so offset 1 with count 5 repeats the previous
                        // byte five times.
                        if (offset > currentByte || length > output.Length - currentByte)
                            throw new InvalidDataException("Compressed data is corrupt.");

                        //copy to output
                        for (int i = 0; i < length; i++)
                            (outputPtr + currentByte)[i] = *(outputPtr + currentByte + i - offset);
                    }

                    // The split-literal branch has already counted its extra byte in length.
                    currentByte += length;
                }
            }

            return output;
        }

        /// <summary>
        /// Reads four bytes at index; when fewer remain, it assembles the ones present
        /// little-endian with zeros above, so reads near the end stay inside the array. The full
        /// read uses machine byte order, which matches the fallback on little-endian hosts.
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

        /// <summary>
        /// Walks input one position at a time, counting pending literal bytes in length until a
        /// repeat is chosen, then writes the literal run followed by the match. The output may take
        /// as many bytes as the input; whenever bytePos would reach that, the method returns the
        /// input array itself, unchanged and without a header. The buffer has room past that for
        /// the header, the four-byte ORs and the end marker.
        /// </summary>
        public static unsafe byte[] Compress(byte[] input)
        {
            var output = new byte[Math.Max(input.Length, 9) + 5];

            int i = 0;
            // Byte index of the next output field, starting after the nine header bytes; bitOffset
            // is the bit offset inside that byte.
            int bytePos = 9;
            // Pending literal count while offset is -1; the best match length once a match has
            // been picked.
            int length = 0;
            int offset = -1;

            byte bitOffset = 0;
            //This will be our pointer
            fixed (byte* outputPtr = output)
            {
                while (i < input.Length)
                {
                    // Tries every earlier position that the far class's 20-bit offset reaches; a
                    // longer match replaces the current best, while an equal one keeps the
                    // earlier, more distant j.
                    for (int j = Math.Max(0, i - 0x101240); j < i; j++)
                    {
                        if (input[j] == input[i])
                        {
                            int k = 1;
                            while (true)
                            {
                                // k % (i − j) binds before the addition, so the source wraps with
                                // period i − j and a match may run into the bytes it produces, as
                                // the decoder's overlapping copy allows. A match stops at 8192
                                // bytes, so its count stays within what the decoder reads.
                                if ((i + k >= input.Length) || k == 0x2000 || input[j + k % (i - j)] != input[i + k])
                                {
                                    break;
                                }
                                k++;
                            }
                            // Matches of two bytes or fewer are never used, and a three-byte match
                            // is skipped when its offset is in the far class.
                            if (
                                ((i - j >= 0x1241) || (k <= 2)) &&
                                (k <= 3)
                            )
                                continue;
                            // First usable match at this position: the pending literal run is
                            // written before the match takes over length.
                            if (offset == -1)
                            {
                                if (length > 0 && !WriteLiterals(outputPtr))
                                    return input;
                            }
                            // After the flush length is 0, so the first accepted match always
                            // becomes the best.
                            if (k > length)
                            {
                                length = k;
                                offset = i - j;
                            }
                        }
                    }
                    // No usable match here, so the byte becomes one more pending literal. A run
                    // is written once it holds 8191 bytes, the longest count the decoder reads.
                    if (offset == -1)
                    {
                        length++;
                        i++;
                        if (length == 0x1FFF && !WriteLiterals(outputPtr))
                            return input;
                    }
                    else
                    {
                        // Skips the matched bytes, then removes the base count (3 for the far
                        // class, 2 otherwise) that the decoder adds back.
                        i += length;

                        if (offset >= 0x1241)
                        {
                            length -= 3;
                        }
                        else
                        {
                            length -= 2;
                        }
                        for (int j = 0; ; j++)
                        {
                            int bits = (1 << j) - 1;
                            if ((length - bits) <= bits)
                            {
                                int u = length - bits;
                                int value = bits | (u << (j + 1));
                                *((int*)(outputPtr + bytePos)) |= (value << bitOffset);
                                // Covers the prefix code only; the class bits follow directly, so
                                // this adds one bit fewer than the literal path.
                                bitOffset = (byte)(bitOffset + j * 2 + 1);
                                while (bitOffset >= 8)
                                {
                                    if (++bytePos >= input.Length)
                                        return input;
                                    bitOffset -= 8;
                                }
                                // Patterns and biases follow the decoder: 1111 with offset −
                                // 0x1241 from bit 4, 0111 with offset − 0x241 from bit 4, 011 with
                                // offset − 0x41 from bit 3, and 01 with offset − 1 from bit 2. The
                                // zero bits in these patterns come from the buffer still being
                                // zero, since every field is ORed in.
                                if (offset >= 0x1241)
                                {
                                    *((int*)(outputPtr + bytePos)) |= 0xF << bitOffset;
                                    *((int*)(outputPtr + bytePos)) |= (offset - 0x1241) << (bitOffset + 4);
                                    bitOffset += 24;
                                }
                                else if (offset >= 0x241)
                                {
                                    *((int*)(outputPtr + bytePos)) |= 0x7 << bitOffset;
                                    *((int*)(outputPtr + bytePos)) |= (offset - 0x241) << (bitOffset + 4);
                                    bitOffset += 16;
                                }
                                else if (offset >= 0x41)
                                {
                                    *((int*)(outputPtr + bytePos)) |= 0x3 << bitOffset;
                                    *((int*)(outputPtr + bytePos)) |= (offset - 0x41) << (bitOffset + 3);
                                    bitOffset += 12;
                                }
                                else
                                {
                                    *((int*)(outputPtr + bytePos)) |= 0x1 << bitOffset;
                                    *((int*)(outputPtr + bytePos)) |= (offset - 0x01) << (bitOffset + 2);
                                    bitOffset += 8;
                                }

                                // Returns to collecting literals for the next position.
                                length = 0;
                                offset = -1;
                                break;
                            }
                        }
                    }

                    // Moves whole bytes into bytePos so bitOffset stays below 8 for the next
                    // four-byte OR.
                    while (bitOffset >= 8)
                    {
                        if (++bytePos >= input.Length)
                            return input;
                        bitOffset -= 8;
                    }
                }

                // Literals still pending at the end of the input are written too.
                if (length > 0 && !WriteLiterals(outputPtr))
                    return input;

                // Writes the pending run of length literal bytes that ends just before input[i];
                // false when it does not fit. The pinned pointer is handed in, since a local
                // function cannot capture it.
                bool WriteLiterals(byte* outputPtr)
                {
                    for (int n = 0; ; n++)
                    {
                        // Searches for n where u = length − 1 − (2^n − 1) is at most 2^n − 1; for
                        // example, length 4 gives n 2, u 0 and value 0b011.
                        int bits = (1 << n) - 1;
                        if ((length - 1 - bits) <= bits)
                        {
                            int u = length - 1 - bits;
                            int value = bits | (u << (n + 1));
                            *((int*)(outputPtr + bytePos)) |= (value << bitOffset);
                            // Adds 2n + 1 bits of prefix code plus one zero bit for the literal
                            // flag, which is already zero in the buffer.
                            bitOffset = (byte)(bitOffset + n * 2 + 2);
                            while (bitOffset >= 8)
                            {
                                if (++bytePos >= input.Length)
                                    return false;
                                bitOffset -= 8;
                            }
                            if (bytePos + length >= input.Length)
                                return false;
                            int v = bitOffset % 8;
                            // A nonzero v means the flag ended mid-byte; the last literal,
                            // input[i − 1], is split around the other literal bytes: its low 8 − v
                            // bits fill this byte, and its high v bits start the byte after them,
                            // where the next token goes on at bit v.
                            if (v != 0)
                            {
                                int last = input[i - 1];
                                int low = last & ((1 << (8 - v)) - 1);
                                int high = last >> (8 - v);
                                *((int*)(outputPtr + bytePos)) |= (low << bitOffset);
                                bitOffset += (byte)(8 - v);
                                while (bitOffset >= 8)
                                {
                                    // Running out of room returns the uncompressed
                                    // input.
                                    if (++bytePos >= input.Length)
                                        return false;
                                    bitOffset -= 8;
                                }
                                for (int l = 0; l < length - 1; l++)
                                    outputPtr[bytePos++] = input[i - (length - l)];
                                *((int*)(outputPtr + bytePos)) |= high;
                                bitOffset = (byte)v;
                            }
                            else
                            {
                                // Aligned case: the length bytes just before i are
                                // copied as whole bytes.
                                for (int l = 0; l < length; l++)
                                    outputPtr[bytePos++] = input[i - (length - l)];
                            }
                            length = 0;
                            return true;
                        }
                    }
                }
            }

            // Sized to bytePos + 5: the byte at bytePos, which may still hold the end of the last
            // token, and four more.
            var trunc = new byte[bytePos + 5];
            Buffer.BlockCopy(output, 0, trunc, 0, trunc.Length);

            //Write the header
            trunc[0] = 0x4B;
            trunc[1] = 0x43;
            trunc[2] = 0x44;
            trunc[3] = 0x32;

            //And the unpacked length
            var lengthBytes = BitConverter.GetBytes(input.Length);

            // BitConverter uses machine byte order; on a little-endian host this stores
            // input.Length most significant byte first in bytes 4–7, the order Decompress reads
            // them in.
            trunc[7] = lengthBytes[0];
            trunc[6] = lengthBytes[1];
            trunc[5] = lengthBytes[2];
            trunc[4] = lengthBytes[3];

            // The bits after the last token and the four bytes after it are set to ones, which
            // gives the decoder at least 24 ones wherever the last token left bitOffset and ends
            // its loop.
            trunc[trunc.Length - 1] = 0xFF;
            trunc[trunc.Length - 2] = 0xFF;
            trunc[trunc.Length - 3] = 0xFF;
            trunc[trunc.Length - 4] = 0xFF;
            trunc[trunc.Length - 5] |= (byte)(0xFF << bitOffset);

            //And return the output
            return trunc;
        }
    }
}
