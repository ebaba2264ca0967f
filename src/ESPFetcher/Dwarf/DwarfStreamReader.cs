using System;
using System.IO;
using System.Text;

public partial class DecodingHelpers
{
    /// <summary>
    /// Reads the contents of one DWARF section (or any byte array). Positions are offsets within the section;
    /// multi-byte values are read in the file's byte order (NeedSwap set = swap them, a big-endian file).
    /// </summary>
    public class DwarfStreamReader
    {
        readonly byte[] data;
        readonly string name;
        long position;

        /// <summary>Whether multi-byte values must be byte-swapped</summary>
        public readonly bool NeedSwap;

        public DwarfStreamReader(byte[] data, bool swap, string name = null)
        {
            // A null array reads as an empty section.
            this.data = data ?? new byte[0];
            NeedSwap = swap;
            this.name = name;
        }

        public long Length => data.Length;

        public long Position
        {
            get => position;
            set => position = value;
        }

        /// <summary>
        /// Position may be set past the end or negative. Reads then fail or return -1, as each
        /// method defines.
        /// </summary>
        public bool IsEof => position >= data.Length;
        public bool HasReached_EOF => IsEof;

        public long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin: position = offset; break;
                case SeekOrigin.Current: position += offset; break;
                // SeekOrigin.End, and any other origin, counts from the length of the data.
                default: position = data.Length + offset; break;
            }
            return position;
        }

        /// <summary>Copies up to count bytes; returns the number copied (less at the end of the section)</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            long available = data.Length - position;
            if (available <= 0)
                return 0;
            if (count > available)
                count = (int)available;
            Array.Copy(data, position, buffer, offset, count);
            position += count;
            return count;
        }

        /// <summary>Returns the next byte, or -1 at the end of the section</summary>
        public int ReadByte()
        {
            // Unlike NextByte, running out gives -1 instead of an exception.
            if (position >= data.Length || position < 0)
                return -1;
            return data[position++];
        }

        byte NextByte()
        {
            if (position >= data.Length || position < 0)
                throw new EndOfStreamException(string.Format("Unexpected end of {0} at 0x{1:x}", name ?? "DWARF data", position));
            return data[position++];
        }

        /// <summary>Reads an unsigned value of 1, 2, 3, 4 or 8 bytes</summary>
        public ulong ReadIntegralValue(int size)
        {
            // Size 0 returns 0 and reads nothing.
            if (size < 0 || size > 8 || position + size > data.Length)
                throw new EndOfStreamException(string.Format("Cannot read a {0}-byte value from {1} at 0x{2:x}", size, name ?? "DWARF data", position));
            ulong result = 0;
            for (int i = 0; i < size; i++)
            {
                ulong b = data[position + i];
                // Swapped data is big-endian, with the first byte most significant. Bytes 12 34
                // give 0x1234 swapped and 0x3412 otherwise.
                if (NeedSwap)
                    result = (result << 8) | b;
                else
                    result |= b << (8 * i);
            }
            position += size;
            return result;
        }

        public ushort ReadUInt16() => (ushort)ReadIntegralValue(2);
        public uint ReadUInt32() => (uint)ReadIntegralValue(4);
        public ulong ReadUInt64() => ReadIntegralValue(8);

        /// <summary>Reads an unsigned LEB128 value</summary>
        public ulong NextULEB128()
        {
            ulong result = 0;
            int shift = 0;
            while (true)
            {
                byte b = NextByte();
                // C# masks shift counts to 6 bits, so without this guard the extra groups of an
                // overlong encoding would corrupt the low bits. They are dropped instead.
                if (shift < 64)
                    result |= (ulong)(b & 0x7f) << shift;
                shift += 7;
                if ((b & 0x80) == 0)
                    return result;
            }
        }

        /// <summary>Reads a signed LEB128 value</summary>
        public long NextSLEB128()
        {
            long result = 0;
            int shift = 0;
            byte b;
            do
            {
                b = NextByte();
                if (shift < 64)
                    result |= (long)(b & 0x7f) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            // If bit 6 of the last byte is set, the value is sign-extended from the bits read. The
            // single byte 0x7f gives -1.
            if (shift < 64 && (b & 0x40) != 0)
                result |= -1L << shift;
            return result;
        }

        /// <summary>Unsigned LEB128 as uint</summary>
        public uint ReadLEB128U32() => (uint)NextULEB128();
        public int ReadLEB128S32() => (int)NextSLEB128();

        /// <summary>Reads a null-terminated UTF-8 string</summary>
        public string ReadString()
        {
            if (position < 0 || position >= data.Length)
                throw new EndOfStreamException(string.Format("Cannot read a string from {0} at 0x{1:x}", name ?? "DWARF data", position));
            int start = (int)position;
            // Without a terminator the string runs to the end of the data.
            int end = Array.IndexOf(data, (byte)0, start);
            if (end < 0)
                end = data.Length;
            // Skips the terminator, but never moves past the end of the data.
            position = Math.Min(end + 1, data.Length);
            return Encoding.UTF8.GetString(data, start, end - start);
        }

        /// <summary>All bytes of the section (positions in the array are the reader's positions)</summary>
        public byte[] GetData() => data;

        /// <summary>Decodes an unsigned LEB128 value from a byte array and moves the position past it</summary>
        public static ulong ReadULEB128(byte[] data, ref int position)
        {
            ulong result = 0;
            int shift = 0;
            // Unlike NextULEB128, a value cut off at the end of the array returns the bits read so
            // far and does not throw.
            while (position < data.Length)
            {
                byte b = data[position++];
                if (shift < 64)
                    result |= (ulong)(b & 0x7f) << shift;
                shift += 7;
                if ((b & 0x80) == 0)
                    break;
            }
            return result;
        }

        public override string ToString() => name ?? "DWARF data";
    }
}
