/*
 * Wraps an in-memory buffer with position, length, and typed read and write helpers used by the
 * file readers and writers. Every constructor ends in one MemoryStream that must be readable and
 * writable. A source stream is first copied in full from its current position and the copy rewound
 * to 0, so later writes change only the copy. Integers and wide characters go through BitConverter
 * in the machine's byte order, and narrow characters take one byte each. The bigEndian flags
 * reverse a whole array rather than each element, and the fixed-count array readers throw
 * EndOfStreamException when fewer bytes remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Socrates.IO
{
    public class DataStream : IDisposable
    {
        private MemoryStream memStream;


        public long Position
        {
            get { return memStream.Position; }
            set { memStream.Position = value; }
        }


        public long Length
        {
            get { return memStream.Length; }
            set { memStream.SetLength(value); }
        }


        public int Capacity
        {
            get { return memStream.Capacity; }
            set { memStream.Capacity = value; }
        }


        public DataStream() : this(new MemoryStream())
        {
            // no code
        }


        /// <summary>
        /// The given array becomes the buffer itself, so writes land in that array and the length
        /// cannot grow beyond it.
        /// </summary>
        public DataStream(byte[] data) : this(new MemoryStream(data))
        {
            // no code
        }


        public DataStream(Stream stream) : this(MemoryStreamFromStream(stream))
        {
            // no code
        }


        private DataStream(MemoryStream memStream)
        {
            if (!memStream.CanRead || !memStream.CanWrite)
                throw new ArgumentException("Stream must allow reading and writing.");

            this.memStream = memStream;
        }


        /// <summary>
        /// Copies from the source's current position to its end and rewinds the copy, so a stream
        /// already read halfway yields only its remaining bytes.
        /// </summary>
        private static MemoryStream MemoryStreamFromStream(Stream stream)
        {
            var memStream = new MemoryStream();
            stream.CopyTo(memStream);
            memStream.Position = 0;
            return memStream;
        }


        public void Dispose()
        {
            memStream.Dispose();
        }


        /// <summary>
        /// Copies from the current Position onward, not from the start; set Position to 0 first to
        /// get the whole buffer.
        /// </summary>
        public void CopyTo(Stream destination)
        {
            memStream.CopyTo(destination);
        }


        public void CopyTo(Stream destination, int bufferSize)
        {
            memStream.CopyTo(destination, bufferSize);
        }


        /// <summary>
        /// Returns the whole buffer regardless of Position.
        /// </summary>
        public byte[] ToArray()
        {
            return memStream.ToArray();
        }


        public long Seek(int offset, SeekOrigin loc)
        {
            return memStream.Seek(offset, loc);
        }


        /// <summary>
        /// Uses the type's default equality, so strings compare by content and numbers by value.
        /// Returns true if value matches allowedValue or any extra value, e.g. Magic(x, 1, 2, 3) is
        /// true for x = 2. It never moves the position.
        /// </summary>
        public bool Magic<T>(T value, T allowedValue, params T[] moreAllowedValues)
        {
            bool result = false;
            if (EqualityComparer<T>.Default.Equals(value, allowedValue))
                result = true;

            if (!result && moreAllowedValues.Contains(value))
                result = true;

            return result;
        }


        public int Read(byte[] buffer, int offset, int count)
        {
            return memStream.Read(buffer, offset, count);
        }


        public byte ReadByte()
        {
            return (byte)memStream.ReadByte();
        }


        public sbyte ReadSByte()
        {
            return (sbyte)memStream.ReadByte();
        }


        /// <summary>
        /// When bigEndian is set the whole array is reversed, e.g. bytes 01 02 03 become 03 02 01.
        /// </summary>
        public byte[] ReadBytes(int count, bool bigEndian = false)
        {
            var bytes = new byte[count];
            if (memStream.Read(bytes, 0, count) != count)
                throw new EndOfStreamException();
            return (bigEndian) ? bytes.Reverse().ToArray() : bytes;
        }


        public sbyte[] ReadSBytes(int count, bool bigEndian = false)
        {
            var bytes = new byte[count];
            if (memStream.Read(bytes, 0, count) != count)
                throw new EndOfStreamException();
            var sbytes = new sbyte[count];
            Buffer.BlockCopy(bytes, 0, sbytes, 0, count);
            return (bigEndian) ? sbytes.Reverse().ToArray() : sbytes;
        }


        public char ReadChar()
        {
            return (char)memStream.ReadByte();
        }


        /// <summary>
        /// Each byte becomes the char with the same code, 0 to 255, with no encoding applied.
        /// </summary>
        public char[] ReadChars(int count, bool bigEndian = false)
        {
            var bytes = new byte[count];
            if (memStream.Read(bytes, 0, count) != count)
                throw new EndOfStreamException();
            var chars = bytes.Select(b => (char)b).ToArray();
            return (bigEndian) ? chars.Reverse().ToArray() : chars;
        }


        public char ReadWChar()
        {
            var bytes = new byte[2];
            if (memStream.Read(bytes, 0, 2) != 2)
                throw new EndOfStreamException();
            return BitConverter.ToChar(bytes, 0);
        }


        /// <summary>
        /// Reads two bytes per char, e.g. count 3 reads 6 bytes, and copies them raw into UTF-16
        /// units.
        /// </summary>
        public char[] ReadWChars(int count, bool bigEndian = false)
        {
            var chars = new char[count];
            int size = Buffer.ByteLength(chars);
            var bytes = new byte[size];
            if (memStream.Read(bytes, 0, size) != size)
                throw new EndOfStreamException();
            Buffer.BlockCopy(bytes, 0, chars, 0, size);
            return (bigEndian) ? chars.Reverse().ToArray() : chars;
        }


        /// <summary>
        /// The prefix counts characters: one byte for single-byte encodings and an unsigned 16-bit
        /// value otherwise, after which bytes are decoded until that many characters are read;
        /// e.g. prefix 4 with a two-byte encoding reads 8 bytes.
        /// </summary>
        public string ReadString(Encoding encoding)
        {
            int length;
            byte[] bytes;
            if (encoding.IsSingleByte)
            {
                length = ReadByte();
                bytes = new byte[length];
            }
            else
            {
                length = ReadUInt16();
                // A character may take more bytes than another (UTF-8), so the bytes are decoded
                // one at a time; a surrogate pair may yield two characters at once.
                var decoder = encoding.GetDecoder();
                var chars = new char[length + 1];
                int read = 0;
                while (read < length && Position < Length)
                    read += decoder.GetChars(new[] { ReadByte() }, 0, 1, chars, read);
                return new string(chars, 0, read);
            }
            memStream.Read(bytes, 0, bytes.Length);
            return encoding.GetString(bytes, 0, bytes.Length);
        }


        /// <summary>
        /// Like the other integer readers, takes no endianness flag and decodes in machine byte
        /// order via BitConverter; this is how the file readers get their 16- and 32-bit fields.
        /// </summary>
        public short ReadInt16()
        {
            var bytes = new byte[2];
            memStream.Read(bytes, 0, 2);
            return BitConverter.ToInt16(bytes, 0);
        }


        public ushort ReadUInt16()
        {
            var bytes = new byte[2];
            memStream.Read(bytes, 0, 2);
            return BitConverter.ToUInt16(bytes, 0);
        }


        public int ReadInt32()
        {
            var bytes = new byte[4];
            memStream.Read(bytes, 0, 4);
            return BitConverter.ToInt32(bytes, 0);
        }


        public uint ReadUInt32()
        {
            var bytes = new byte[4];
            memStream.Read(bytes, 0, 4);
            return BitConverter.ToUInt32(bytes, 0);
        }


        public long ReadInt64()
        {
            var bytes = new byte[8];
            memStream.Read(bytes, 0, 8);
            return BitConverter.ToInt64(bytes, 0);
        }


        public ulong ReadUInt64()
        {
            var bytes = new byte[8];
            memStream.Read(bytes, 0, 8);
            return BitConverter.ToUInt64(bytes, 0);
        }


        public void Write(byte value)
        {
            memStream.WriteByte(value);
        }


        /// <summary>
        /// The reversal happens before offset and count apply, so with bigEndian the offset counts
        /// from the end of the original buffer; e.g. buffer 01 02 03, offset 0, count 2 writes 03
        /// 02.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count, bool bigEndian = false)
        {
            memStream.Write((bigEndian) ? buffer.Reverse().ToArray() : buffer, offset, count);
        }


        public void Write(byte[] buffer, bool bigEndian = false)
        {
            memStream.Write((bigEndian) ? buffer.Reverse().ToArray() : buffer, 0, buffer.Length);
        }


        /// <summary>
        /// A wide char is written as its two UTF-16 bytes in machine order; otherwise only the low
        /// byte is kept, so chars above 255 are cut to 8 bits.
        /// </summary>
        public void Write(char value, bool wideChar = false)
        {
            if (wideChar)
                memStream.Write(BitConverter.GetBytes(value), 0, 2);
            else
                memStream.WriteByte((byte)value);
        }


        /// <summary>
        /// Takes count chars starting at offset, then writes them exactly as the array overload
        /// does.
        /// </summary>
        public void Write(char[] chars, int offset, int count, bool bigEndian = false, bool wideChars = false)
        {
            Write(chars.Skip(offset).Take(count).ToArray(), bigEndian, wideChars);
        }


        /// <summary>
        /// Wide mode copies the raw UTF-16 bytes, two per char, while narrow mode keeps the low
        /// byte of each. bigEndian reverses the finished byte array, so the character order flips
        /// too; e.g. "ab" in narrow mode is written as 62 61.
        /// </summary>
        public void Write(char[] chars, bool bigEndian = false, bool wideChars = false)
        {
            byte[] bytes;
            if (wideChars)
            {
                bytes = new byte[Buffer.ByteLength(chars)];
                Buffer.BlockCopy(chars, 0, bytes, 0, bytes.Length);
            }
            else
            {
                bytes = chars.Select(c => (byte)c).ToArray();
            }
            memStream.Write((bigEndian) ? bytes.Reverse().ToArray() : bytes, 0, bytes.Length);
        }


        /// <summary>
        /// Writes the prefix ReadString expects, a byte or 16-bit character count, then the encoded
        /// bytes; e.g. "abc" in a single-byte encoding becomes 03 followed by three bytes. Values
        /// too long for the prefix throw ArgumentException before anything is written.
        /// </summary>
        public void Write(string value, Encoding encoding)
        {
            if (encoding.IsSingleByte)
            {
                if(value.Length > byte.MaxValue) throw new ArgumentException();
                Write((byte)value.Length);
            }
            else
            {
                if(value.Length > ushort.MaxValue) throw new ArgumentException();
                Write((ushort)value.Length);
            }
            var bytes = encoding.GetBytes(value);
            Write(bytes);
        }


        /// <summary>
        /// The integer writers mirror the readers with fixed 2, 4 or 8 bytes from BitConverter in
        /// machine byte order, so Write(0) emits a 4-byte int.
        /// </summary>
        public void Write(short value)
        {
            memStream.Write(BitConverter.GetBytes(value), 0, 2);
        }


        public void Write(ushort value)
        {
            memStream.Write(BitConverter.GetBytes(value), 0, 2);
        }


        public void Write(int value)
        {
            memStream.Write(BitConverter.GetBytes(value), 0, 4);
        }


        public void Write(uint value)
        {
            memStream.Write(BitConverter.GetBytes(value), 0, 4);
        }


        public void Write(long value)
        {
            memStream.Write(BitConverter.GetBytes(value), 0, 8);
        }


        public void Write(ulong value)
        {
            memStream.Write(BitConverter.GetBytes(value), 0, 8);
        }
    }
}
