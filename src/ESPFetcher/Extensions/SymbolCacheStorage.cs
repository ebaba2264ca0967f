using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Collections;

/// <summary>
///     Tables of byte streams indexed by an integer (the symbols of each file, the files of each symbol...) as
///     <see cref="SymbolCache"/> stores them in a volume: an entry count, (offset, length) per entry, the data length
///     and the data. A reader keeps only the table and reads an entry's data when it is opened.
/// </summary>
public static class VolumeFactory2
{
    public static IStreamOpener OpenReader(Stream stream)
    {
        return new StreamTableReader(stream);
    }

    /// <summary>A writer that takes each entry whole, written through a stream.</summary>
    public static IStreamProvider CreateMemoryWriter()
    {
        return new MemoryTableWriter();
    }

    /// <summary>
    ///     A writer that feeds the pieces of each entry to a serializer made by the factory and stores entries that
    ///     serialize to the same bytes once.
    /// </summary>
    public static IStreamProcessor CreateDeduplicatingWriter(IRenderFactory factory)
    {
        return new DeduplicatingTableWriter(factory);
    }

    /// <summary>
    /// Layout: entry count, one (offset, length) pair per entry, data length, then the data, with
    /// offsets relative to the data start. For example, [AB], null, [AB] give count 3, pairs (0,2)
    /// (0,0) (0,2), data length 2.
    /// </summary>
    private static void WriteTable(Stream stream, IList<byte[]> entries)
    {
        var writer = new BinaryWriter(stream);
        // Entries are keyed by content, so equal entries share one copy of their bytes in the
        // data.
        var offsets = new Dictionary<byte[], int>(new ByteArrayComparer());
        var table = new OffsetTable(entries.Count * 2);
        var data = new MemoryStream();
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Null and empty entries keep the table's zero offset and length, which readers return
            // as an empty slice.
            if (entry == null || entry.Length == 0)
                continue;
            int offset;
            if (!offsets.TryGetValue(entry, out offset))
            {
                offset = (int)data.Length;
                data.Write(entry, 0, entry.Length);
                offsets[entry] = offset;
            }
            table[i * 2] = offset;
            table[i * 2 + 1] = entry.Length;
        }
        // This is the entry count, not the table's value count; the reader multiplies it by 8 to
        // get the table's byte size.
        writer.Write(entries.Count);
        writer.Write(table.ToByteArray());
        writer.Write((int)data.Length);
        data.WriteTo(stream);
    }

    private class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y) => x.AsSpan().SequenceEqual(y);

        public int GetHashCode(byte[] obj)
        {
            // HashCode is seeded per process, so these hashes only serve the in-memory dictionary
            // and must not be stored.
            var hash = new HashCode();
            hash.AddBytes(obj);
            return hash.ToHashCode();
        }
    }

    private class StreamTableReader : IStreamOpener
    {
        private readonly OffsetTable m_Table;
        private readonly long m_DataStart;

        public StreamTableReader(Stream stream)
        {
            var reader = new BinaryReader(stream);
            var count = reader.ReadInt32();
            // Checks that the table fits in the rest of the stream before allocating count * 8
            // bytes. The long cast keeps the product from overflowing. A stream that cannot seek
            // skips the check.
            if (count < 0 || (stream.CanSeek && (long)count * 8 > stream.Length - stream.Position))
                throw new Exception("Unexpected entry count");
            m_Table = new OffsetTable(reader.ReadBytes(count * 8));
            var dataLength = reader.ReadInt32();
            // Entry offsets count from here. The stream is then moved past the data so the next
            // part of the volume can be read.
            m_DataStart = stream.Position;
            if (dataLength < 0 || m_DataStart + dataLength > stream.Length)
                throw new Exception("Unexpected data length");
            stream.Position = m_DataStart + dataLength;
        }

        public bool CanRead => true;

        public bool CanWrite => false;

        public void Load(Stream stream)
        {
            throw new NotSupportedException("Cannot re-save loaded read-only volumes");
        }

        public ByteSlice Open(int index, IByteSource2 source)
        {
            // An index outside the table yields an empty slice, the same as a stored empty entry.
            if (index < 0 || index * 2 >= m_Table.Count)
                return default(ByteSlice);
            var length = m_Table[index * 2 + 1];
            if (length == 0)
                return default(ByteSlice);
            // The entry's bytes are read from the source only now, at their absolute position in
            // the volume.
            return new ByteSlice(source.Read(m_DataStart + m_Table[index * 2], length));
        }
    }

    private class MemoryTableWriter : IStreamProvider
    {
        private readonly List<byte[]> m_Entries = new List<byte[]>();

        /// <summary>
        /// True once any entry stream has been disposed, even an empty one, since disposing always
        /// stores an array.
        /// </summary>
        public bool CanRead => m_Entries.Any(e => e != null);

        public bool CanWrite => true;

        public Stream OpenRead(int index, long length = -1L)
        {
            // The entry is stored only when the returned stream is disposed. The length only
            // presizes the buffer.
            return new EntryStream(this, index, length);
        }

        public void Load(Stream stream)
        {
            WriteTable(stream, m_Entries);
        }

        private class EntryStream : MemoryStream
        {
            private readonly MemoryTableWriter m_Owner;
            private readonly int m_Index;

            public EntryStream(MemoryTableWriter owner, int index, long length) : base(length > 0 ? (int)length : 0)
            {
                m_Owner = owner;
                m_Index = index;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Pads with nulls so the index exists; the skipped indexes are written as
                    // empty entries.
                    while (m_Owner.m_Entries.Count <= m_Index)
                        m_Owner.m_Entries.Add(null);
                    // A later stream for the same index replaces the earlier content.
                    m_Owner.m_Entries[m_Index] = ToArray();
                }
                base.Dispose(disposing);
            }
        }
    }

    private class DeduplicatingTableWriter : IStreamProcessor
    {
        private readonly IRenderFactory m_Factory;
        /// <summary>
        /// Kept sorted so Load can size the entry array from the last, largest index.
        /// </summary>
        private readonly SortedDictionary<int, IBinarySerializer> m_Entries = new SortedDictionary<int, IBinarySerializer>();

        public DeduplicatingTableWriter(IRenderFactory factory)
        {
            m_Factory = factory;
        }

        public bool CanRead => m_Entries.Count > 0;

        public bool CanWrite => true;

        public void Process(int index, ByteSlice data)
        {
            IBinarySerializer serializer;
            // One serializer per index; later slices for the same index go to the existing
            // serializer.
            if (!m_Entries.TryGetValue(index, out serializer))
                m_Entries[index] = serializer = m_Factory.Create(default(StreamLength));
            serializer.Initialize(data);
        }

        public void Load(Stream stream)
        {
            // The array is sized to the highest index + 1, and indexes never processed stay null
            // and are written as empty. For example, keys 2 and 5 give 6 entries, four of them
            // empty.
            var entries = new byte[m_Entries.Count == 0 ? 0 : m_Entries.Keys.Last() + 1][];
            foreach (var pair in m_Entries)
            {
                var buffer = new MemoryStream();
                pair.Value.Save(new BinaryWriter(buffer));
                entries[pair.Key] = buffer.ToArray();
            }
            WriteTable(stream, entries);
        }
    }
}

/// <summary>
///     Writes and reads the fixed tables of a <see cref="SymbolCache"/> volume: the symbol reference counts (read
///     lazily through <see cref="BlockLocation"/>), the file timestamps and the mask of symbols that have children.
/// </summary>
public static class VolumeBlocks
{
    /// <summary>Where a block of fixed-size records lies in the volume stream.</summary>
    public struct BlockLocation
    {
        public readonly long Offset;
        public readonly int Length;

        public BlockLocation(long offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        /// <summary>Reads the block from the volume.</summary>
        public byte[] Read(IByteSource2 source)
        {
            // An empty block is never read from the source.
            if (Length == 0)
                return new byte[0];
            return source.Read(Offset, Length);
        }
    }

    /// <summary>Writes a block of records of <paramref name="recordSize"/> bytes.</summary>
    public static void Write(BinaryWriter writer, byte[] data, int recordSize)
    {
        // For example, 12 bytes with recordSize 4 pass as 3 records, while 10 bytes throw. A
        // recordSize of 0 throws DivideByZeroException.
        if (data.Length % recordSize != 0)
            throw new ArgumentException("The data is not made of whole records");
        // The length is in bytes, not records; SkipBlock reads it back.
        writer.Write(data.Length);
        writer.Write(data);
    }

    /// <summary>Skips a block written by <see cref="Write(BinaryWriter, byte[], int)"/> and tells where it is.</summary>
    public static BlockLocation SkipBlock(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        var stream = reader.BaseStream;
        // Rejects a negative or out-of-stream length before seeking past the block.
        if (length < 0 || length > stream.Length - stream.Position)
            throw new Exception("Unexpected data length");
        var block = new BlockLocation(stream.Position, length);
        // Only the location is kept; the bytes are read later through BlockLocation.Read.
        stream.Position += length;
        return block;
    }

    public static void Write(BinaryWriter writer, CompactArray<int> values)
    {
        // Each value takes 4 bytes after the count, which is what ReadOffsetTable expects with
        // count * 4.
        writer.Write(values.Length);
        for (int i = 0; i < values.Length; i++)
            writer.Write(values[i]);
    }

    /// <summary>Reads a table written by <see cref="Write(BinaryWriter, CompactArray{int})"/>.</summary>
    public static OffsetTable ReadOffsetTable(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        // The long cast keeps count * 4 from overflowing before the bounds check.
        if (count < 0 || (long)count * 4 > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new Exception("Unexpected entry count");
        return new OffsetTable(reader.ReadBytes(count * 4));
    }

    public static void Write(BinaryWriter writer, ByteBitMask mask)
    {
        var bytes = mask.GetBytes();
        // The mask's Length and the byte count are stored separately because Length need not equal
        // the number of bytes.
        writer.Write(mask.Length);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>Reads a mask written by <see cref="Write(BinaryWriter, ByteBitMask)"/>.</summary>
    public static ByteBitMask ReadBitMask(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        var byteCount = reader.ReadInt32();
        if (length < 0 || byteCount < 0 || byteCount > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new Exception("Unexpected data length");
        return new ByteBitMask(length, reader.ReadBytes(byteCount));
    }
}

/// <summary>
///     A view of fixed-size records holding 32-bit fields (the reference count and parent of each symbol).
/// </summary>
public class RecordView
{
    private readonly byte[] m_Data;
    private readonly int m_RecordSize;

    public RecordView(byte[] data, int recordSize)
    {
        m_Data = data;
        m_RecordSize = recordSize;
    }

    /// <summary>Number of records.</summary>
    public int Count => m_Data.Length / m_RecordSize;

    /// <summary>The 32-bit field at <paramref name="fieldOffset"/> of record <paramref name="index"/>.</summary>
    public int ReadField(int index, int fieldOffset)
    {
        // For example, recordSize 8, index 3 and fieldOffset 4 read bytes 28 to 31.
        return BitConverter.ToInt32(m_Data, index * m_RecordSize + fieldOffset);
    }
}
