/*
 * Builds and loads chained hash tables that give each distinct byte string an integer id. A
 * writable volume keeps its entries in one growable buffer linked into per-bucket chains, doubles
 * its bucket count as it fills, and can save itself. A read-only volume loads such a saved file,
 * in which each bucket's entries sit together. Either kind may sit on a read-only parent: ids
 * continue after the parent's range, Backward lookups fall through to the parent, and a saved file
 * records its own and its parent's volume GUID so it loads only on top of that same parent.
 */
using System;
using System.IO;
using System.Linq;
using MeldeTia.Collections;

public static class VolumeFactory
{
    private const int FormatVersion = 1;

    /// <summary>
    /// Sums each byte, ORed with 0x20, times a value derived from a 32-bit shift register that
    /// starts at a fixed seed. Because of the OR, strings differing only in ASCII letter case, such
    /// as 'A' (0x41) and 'a' (0x61), hash equally and are told apart only by the byte comparison.
    /// Saved files store these hashes and pick buckets by them, so changing this function stops
    /// existing files from matching. An empty slice hashes to 0.
    /// </summary>
    private static uint ComputeHash(ByteSlice slice)
    {
        var hash = 0x00U;
        var state = 0xDEAD7A57U;

        for (var i = slice.offset; i < slice.offset + slice.length; ++i)
        {
            var feedback = (((state >> 18) ^ (state >> 11) ^ 1) & 1);
            state <<= 1;
            state |= feedback;

            hash += (uint) (slice.data[i] | 0x20) * (state + (state >> 24));
        }

        return hash;
    }


    /// <summary>
    /// The hosted table must be null or a read-only volume; the cast throws for anything else.
    /// </summary>
    public static IHashTable<ByteSlice> WrapWritable(IHashTable<ByteSlice> hostedDictionary)
    {
        return new WritableVolume((ReadOnlyVolume)hostedDictionary);
    }

    public static IHashTable<ByteSlice> WrapReadOnly(IHashTable<ByteSlice> hostedDictionary, Stream stream)
    {
        return new ReadOnlyVolume((ReadOnlyVolume)hostedDictionary, stream);
    }

    private abstract class VolumeBase
    {
        protected readonly ReadOnlyVolume parent;

        public abstract int ByteLength { get; }

        public abstract Guid VolumeId { get; }

        public VolumeBase(ReadOnlyVolume parent)
        {
            this.parent = parent;
        }
    }

    public class MismatchedVolumeException : Exception
    {
        public MismatchedVolumeException() : base("Mismatching previous volume") { }
    }

    public class NonWritableVolumeException : Exception
    {
        public NonWritableVolumeException() : base("Cannot add entries to a non-writable volume") { }
    }

    /// <summary>
    /// An immutable table loaded from a stream that WritableVolume.Load wrote. Its entries carry no
    /// chain links; a bucket's entries are found by that bucket's start and end offsets in the
    /// chunk.
    /// </summary>
    private class ReadOnlyVolume : VolumeBase, IHashTable<ByteSlice>, IStreamSource
    {
        private int m_BucketCountShift;
        private readonly int BucketMask;
        /// <summary>
        /// m_EntryCount holds the first id this volume owns and m_ChunkLength the number of its
        /// entries, as the writer stores them, so its ids run from FirstId up to, but not
        /// including, EndId.
        /// </summary>
        private readonly int m_EntryCount;
        private OffsetTable m_BucketOffsets;
        private OffsetTable m_EntryOffsets;
        private byte[] m_Chunk;
        private int m_ChunkLength;
        private readonly Guid m_VolumeId;

        public bool CanWrite => false;

        public int FirstId => m_EntryCount;
        public int EndId => m_EntryCount + m_ChunkLength;

        public bool CanRead => true;

        /// <summary>
        /// Reads, in this order: version, own GUID, parent GUID, bucket shift, first id, bucket
        /// count, entry count, bucket end offsets, entry offsets and the chunk bytes. Each count is
        /// range-checked before it sizes an allocation.
        /// </summary>
        public ReadOnlyVolume(ReadOnlyVolume previousVolume, Stream stream) : base(previousVolume)
        {
            var reader = new BinaryReader(stream);
            var version = reader.ReadInt32();
            if (version != FormatVersion)
                throw new Exception("Unsupported format version: " + version);
            m_VolumeId = new Guid(reader.ReadBytes(16));

            var expectedPreviousVolumeGuid = new Guid(reader.ReadBytes(16));
            // A file built without a parent stores the empty GUID, so it loads only with no
            // parent; otherwise the parent passed in must be the exact volume the file was built
            // on.
            if (expectedPreviousVolumeGuid != (previousVolume?.VolumeId ?? Guid.Empty))
                throw new MismatchedVolumeException();

            m_BucketCountShift = reader.ReadInt32();
            if (m_BucketCountShift < 0 || m_BucketCountShift > 30)
                throw new Exception("Unexpected bucket count");
            BucketMask = (1 << m_BucketCountShift) - 1;

            m_EntryCount = reader.ReadInt32();
            var bucketCount = reader.ReadInt32();
            m_ChunkLength = reader.ReadInt32();

            if (m_EntryCount < 0 || m_ChunkLength < 0)
                throw new Exception("Unexpected entry count");

            if (bucketCount != 1 << m_BucketCountShift)
                throw new Exception("Unexpected bucket count");

            m_BucketOffsets = new OffsetTable(ReadExact(reader, stream, (long)bucketCount * 4));
            m_EntryOffsets = new OffsetTable(ReadExact(reader, stream, (long)m_ChunkLength * 4));

            // Bucket ends must not decrease, because each bucket spans from the previous bucket's
            // end to its own; the last end gives the chunk's total size.
            var previousEnd = 0;
            for (var i = 0; i < m_BucketOffsets.Count; ++i)
            {
                var bucketEnd = m_BucketOffsets[i];
                if (bucketEnd < previousEnd)
                    throw new Exception("Unexpected bucket offset");
                previousEnd = bucketEnd;
            }

            var chunkLength = m_BucketOffsets[m_BucketOffsets.Count - 1];
            m_Chunk = ReadExact(reader, stream, chunkLength);
        }

        /// <summary>
        /// Rejects lengths that are negative, larger than an array can hold or, on seekable
        /// streams, larger than the remaining bytes, before allocating; a short read throws
        /// EndOfStreamException.
        /// </summary>
        private static byte[] ReadExact(BinaryReader reader, Stream stream, long count)
        {
            if (count < 0 || count > int.MaxValue || (stream.CanSeek && count > stream.Length - stream.Position))
                throw new Exception("Unexpected data length");
            var bytes = reader.ReadBytes((int)count);
            if (bytes.Length != count)
                throw new EndOfStreamException();
            return bytes;
        }

        public override int ByteLength
        {
            get { return m_BucketOffsets.AllocatedSize + m_EntryOffsets.AllocatedSize + m_Chunk.Length; }
        }

        public override Guid VolumeId => m_VolumeId;

        int IHashTable<ByteSlice>.GetOrAddId(ByteSlice buffer, Direction direction, bool addIfMissing, out bool addedEntry)
        {
            if (addIfMissing)
                throw new NonWritableVolumeException();

            return FindEntry(buffer, direction, ComputeHash(buffer), out addedEntry);
        }

        /// <summary>
        /// Scans only the bucket picked by the hash's low bits, from the previous bucket's end to
        /// this bucket's end. Each entry is a 4-byte hash, a varint id, a varint length and the
        /// payload, and a match on hash and length is confirmed byte by byte. On a miss it asks the
        /// parent, unless the direction is Forward or there is no parent, and -1 comes back when
        /// nothing matches.
        /// </summary>
        public int FindEntry(ByteSlice buffer, Direction direction, uint CRC, out bool addedEntry)
        {
            addedEntry = false;

            if (buffer.IsEmpty)
                return 0;

            var bucket = (int)(CRC & BucketMask);
            var buckStartOffset = 0;

            if (bucket != 0)
                buckStartOffset = m_BucketOffsets[bucket - 1];

            var buckEndOffset = m_BucketOffsets[bucket];
            var chunk = new BufferReader(m_Chunk, buckStartOffset);

            while (chunk.Position < buckEndOffset)
            {
                var entryCrc = chunk.ReadUInt32();
                var entryID = (int) chunk.ReadLeb128(false);

                var entryLength = (int) chunk.ReadLeb128(false);
                var entryEnd = chunk.Position + entryLength;

                if ((entryCrc == CRC) && ((entryLength) == buffer.length))
                {
                    var matches = true;

                    for (var offset = 0; offset < buffer.length; ++offset)
                        if (chunk.ReadByte() != buffer.data[buffer.offset+offset])
                        {
                            matches = false;
                            break;
                        }

                    if (matches)
                        return entryID;
                }

                chunk.Position = entryEnd;
            }

            if (direction == Direction.Forward || parent == null)
                return -1;

            return parent.FindEntry(buffer, direction, CRC, out addedEntry);
        }


        public void Load(Stream fileStream)
        {
            throw new NotSupportedException("Cannot re-save loaded read-only volumes");
        }

        /// <summary>
        /// Ids below this volume's range belong to older volumes, and the parent answers them only
        /// for Backward reads; ids that are out of range or unset give an empty slice.
        /// </summary>
        public ByteSlice GetValue(int ID, Direction direction)
        {
            if (ID < m_EntryCount)
            {
                if (direction == Direction.Backward && parent != null)
                    return parent.GetValue(ID, direction);
                return default(ByteSlice);
            }
            if (ID - m_EntryCount >= m_EntryOffsets.Count)
                return default(ByteSlice);

            var start = m_EntryOffsets[ID - m_EntryCount];
            // Saved offsets are one more than the entry's chunk position, so 0 can mean "no
            // entry"; an entry at chunk byte 0 is stored as 1.
            if (start <= 0 || start > m_Chunk.Length)
                return default(ByteSlice);

            start--;

            var cursor = new BufferReader(m_Chunk, start + 4);

            cursor.ReadLeb128(false); //ID
            var length = (int) cursor.ReadLeb128(false);

            return new ByteSlice(m_Chunk, cursor.Position, length);
        }
    }

    /// <summary>
    /// An in-memory table. Each entry is appended to m_ChunkBuffer as a hash, a varint id, a varint
    /// length, the payload and a 4-byte offset of the next entry in the same bucket, with 0 ending
    /// the chain. m_EntryOffsets maps an id minus the first id to its entry's position.
    /// </summary>
    private class WritableVolume : VolumeBase, IHashTable<ByteSlice>, IStreamSource
    {
        private struct BucketInfo
        {
            public int firstEntry;
            /// <summary>
            /// The bytes this bucket's entries take in the buffer, links included; it sizes the
            /// scratch buffer when saving.
            /// </summary>
            public int byteCount;
        }

        private BucketInfo[] m_Buckets;

        public int FirstId => m_FirstMissingID;

        public int EndId => m_FirstMissingID + m_EntryOffsets.Length;

        public override int ByteLength => m_ChunkBuffer.Length + m_Buckets.Length * 8 + m_EntryOffsets.Length * 4;

        public bool CanRead { get; private set; }

        private CompactArray<byte> m_ChunkBuffer = new CompactArray<byte>(1024, 4, 3);
        private CompactArray<int> m_EntryOffsets = new CompactArray<int>(1024, 4, 3);
        private byte[] m_NullChainLink = new byte[4];

        private int m_BucketCountShift;

        private int m_BucketMask;

        private int m_FirstMissingID;

        /// <summary>
        /// Set when a lookup or add throws partway, which can leave the chains inconsistent; after
        /// that, every FindOrAdd and Load refuses to run.
        /// </summary>
        private bool m_Corrupted = false;

        /// <summary>
        /// Rebuilds the buffer for a larger bucket count. It walks every old chain, copies each
        /// entry's header and payload to a fresh buffer with a new zero link, repoints that id's
        /// offset, and links the entry at the tail of the bucket picked by the wider mask. Doubling
        /// splits old bucket b into b and b plus the old count, and entries keep their relative
        /// order.
        /// </summary>
        private void Regroup(int newBucketCountShift)
        {
            var newBuffer = new CompactArray<byte>(m_ChunkBuffer.Length, 4, 3);

            var newBuckets = new BucketInfo[1 << newBucketCountShift];

            newBuffer.Add(0); //Offset 0 marks the end of a chain

            var cursor = new BufferReader(m_ChunkBuffer.GetUnderlyingBuffer(), 0);
            var newBucketMask = (1 << newBucketCountShift) - 1;

            // The position of each new bucket's tail link field; 0 means the bucket has no entry
            // yet, which works because the leading byte keeps every link field past offset 0.
            var lastEntryPosition = new int[1 << newBucketCountShift];
            
            for (var bucketIndex = 0; bucketIndex < (1 << m_BucketCountShift); ++bucketIndex)
            {
                var chunkRef = m_Buckets[bucketIndex].firstEntry;

                while (chunkRef != 0)
                {
                    cursor.Position = chunkRef;
                    
                    var entryOffset = cursor.Position;

                    var nameStartPosInNewBuffer = newBuffer.Length;

                    var crc = cursor.ReadUInt32();
                    var ID = (int) cursor.ReadLeb128(false);
                    var length = (int) cursor.ReadLeb128(false);

                    cursor.Position = cursor.Position + length;

                    var bucket = (int) crc & newBucketMask;
                    m_EntryOffsets[ID - m_FirstMissingID] = nameStartPosInNewBuffer;

                    newBuffer.AddRange(m_ChunkBuffer.GetUnderlyingBuffer(), entryOffset, cursor.Position - entryOffset);

                    if (lastEntryPosition[bucket] != 0)
                        BitConverter.GetBytes(nameStartPosInNewBuffer)
                            .CopyTo(newBuffer.GetUnderlyingBuffer(), lastEntryPosition[bucket]);

                    lastEntryPosition[bucket] = newBuffer.Length;

                    newBuffer.AddRange(m_NullChainLink);

                    // The old link is read after the copy, so the cursor ends past it and the
                    // byteCount below includes the link.
                    chunkRef = cursor.ReadInt32();

                    if (newBuckets[bucket].firstEntry == 0)
                        newBuckets[bucket].firstEntry = nameStartPosInNewBuffer;
                    
                    newBuckets[bucket].byteCount += cursor.Position - entryOffset;
                }
            }

            m_ChunkBuffer = newBuffer;
            m_Buckets = newBuckets;
            m_BucketCountShift = newBucketCountShift;
            m_BucketMask = newBucketMask;
        }

        public override Guid VolumeId => m_ThisVolumeGUID;

        private readonly Guid m_ThisVolumeGUID = Guid.NewGuid();

        
        /// <summary>
        /// Starts with 1024 buckets. Ids continue from the parent's EndId, or from 1 without a
        /// parent, because 0 is kept for empty input.
        /// </summary>
        public WritableVolume(ReadOnlyVolume hostedVolume) : base(hostedVolume)
        {
            m_ChunkBuffer.Add(0); // Offset 0 marks the end of a chain
            m_BucketCountShift = 10;
            m_BucketMask = (1 << m_BucketCountShift) - 1;
            m_Buckets = new BucketInfo[1 << m_BucketCountShift];
            m_FirstMissingID = hostedVolume?.EndId ?? 1;
        }

        /// <summary>
        /// Walks the bucket's chain comparing hash, length and bytes. At the end of the chain, a
        /// Backward search asks the parent first, so a value held below keeps its id; a Forward
        /// search skips the parent, so an equal value gets a new id here. Only after that is a new
        /// entry appended and linked from the previous tail or from the bucket head.
        /// </summary>
        public int FindOrAdd(ByteSlice buffer, uint CRC, Direction direction, bool addIfMissing, out bool addedEntry)
        {
            if (m_Corrupted)
                throw new Exception("The constructed hash table is corrupted");

            addedEntry = false;

            if (buffer.length == 0)
                return 0;

            // The position of the previous entry's link field, or -1 while the walk is still at
            // the bucket head.
            int lastChunkRef = -1;

            try
            {
                var bucket = (int)(CRC & m_BucketMask);
                var chunk = new BufferReader(m_ChunkBuffer.GetUnderlyingBuffer(), m_Buckets[bucket].firstEntry);

                while (true)
                {
                    // Position 0 is the sentinel: an empty bucket's head and every chain's last
                    // link both lead here.
                    if (chunk.Position == 0)
                    {
                        if (direction == Direction.Backward && parent != null)
                        {
                            var hostedID = parent.FindEntry(buffer, direction, CRC, out addedEntry);
                            if (hostedID >= 0)
                                return hostedID;
                        }

                        if (!addIfMissing)
                            return -1;

                        var newEntryStart = m_ChunkBuffer.Length;
                        var newEntryID = m_EntryOffsets.Length + m_FirstMissingID;

                        CompactArrayExtensions.WriteUInt32(m_ChunkBuffer, CRC);
                        VarintExtensions.WriteVarint(m_ChunkBuffer, newEntryID, false);
                        VarintExtensions.WriteVarint(m_ChunkBuffer, buffer.length, false);
                        m_ChunkBuffer.AddRange(buffer.data, buffer.offset, buffer.length);
                        m_ChunkBuffer.AddRange(m_NullChainLink);

                        m_EntryOffsets.Add(newEntryStart);

                        m_Buckets[bucket].byteCount += m_ChunkBuffer.Length - newEntryStart;

                        if (lastChunkRef > 0)
                            BitConverter.GetBytes(newEntryStart)
                                .CopyTo(m_ChunkBuffer.GetUnderlyingBuffer(), lastChunkRef);
                        else
                            m_Buckets[bucket].firstEntry = newEntryStart;

                        // Keeps about four buckets per entry: with 1024 buckets, adding the entry
                        // at index 257 gives 257 * 4 = 1028 > 1024, which doubles the count to
                        // 2048.
                        if ((newEntryID - m_FirstMissingID) * 4 > (1 << m_BucketCountShift))
                            Regroup(m_BucketCountShift + 1);

                        CanRead = true;
                        addedEntry = true;

                        return newEntryID;
                    }

                    var readCrc = chunk.ReadUInt32();
                    var ID = (int) chunk.ReadLeb128(false);
                    var length = (int)chunk.ReadLeb128(false);

                    var payloadOffset = chunk.Position;

                    if (readCrc == CRC && length == buffer.length)
                    {
                        var matches = true;
                        for (var offset = 0; offset < buffer.length; ++offset)
                            if (chunk.ReadByte() != buffer.data[buffer.offset+offset])
                            {
                                matches = false;
                                break;
                            }

                        if (matches)
                            return ID;
                    }

                    chunk.Position = payloadOffset + length;

                    lastChunkRef = chunk.Position;
                    var newOffset = chunk.ReadInt32();
                    // Links must point forward and stay inside the buffer, because every entry is
                    // appended after the entries before it in its chain; this rule also rules out
                    // loops.
                    if (newOffset != 0)
                        if (newOffset < chunk.Position || newOffset >= m_ChunkBuffer.Length)
                            throw new Exception("Hash table corrupt at offset " + chunk.Position);

                    chunk.Position = newOffset;
                }
            }
            catch
            {
                m_Corrupted = true;
                throw;
            }
        }

        /// <summary>
        /// Saves in the format ReadOnlyVolume reads. The offset tables are first written as
        /// placeholders. Each bucket's chain is then written contiguously without link fields,
        /// recording each entry's chunk offset plus 1 and each bucket's running end. Finally the
        /// stream is rewound to overwrite the placeholders, so the stream must be seekable.
        /// </summary>
        public void Load(Stream fileStream)
        {
            if (m_Corrupted)
                throw new Exception("The hash table is corrupted");

            var writer = new BinaryWriter(fileStream);
            writer.Write(FormatVersion);
            writer.Write(VolumeId.ToByteArray());
            writer.Write((parent?.VolumeId ?? Guid.Empty).ToByteArray());
            writer.Write(m_BucketCountShift);
            writer.Write(m_FirstMissingID);

            writer.Write(m_Buckets.Length);
            writer.Write(m_EntryOffsets.Length);

            var headerStart = fileStream.Position;

            var fileChunkEnds = new OffsetTable(m_Buckets.Length);
            writer.Write(fileChunkEnds.ToByteArray());
            var newEntryOffsets = new OffsetTable(m_EntryOffsets.Length);
            writer.Write(newEntryOffsets.ToByteArray());

            var bucketBuffer = new CompactArray<byte>(m_Buckets.Max(ch => ch.byteCount), 4, 3);

            var cursor = new BufferReader(m_ChunkBuffer.GetUnderlyingBuffer(), 0);
            int chunkOffset = 0;
            for (int bucket = 0; bucket < m_Buckets.Length; ++bucket)
            {
                bucketBuffer.ClearPreservingInternalBuffer();
                var chunkRef = m_Buckets[bucket].firstEntry;
                while (chunkRef != 0)
                {
                    cursor.Position = chunkRef;

                    var startOffset = cursor.Position;
                    cursor.ReadUInt32();
                    var ID = (int) cursor.ReadLeb128(false);

                    var length = (int)cursor.ReadLeb128(false);
                    cursor.Position += length;
                        
                    // Example: if earlier buckets took 40 bytes and this bucket already holds 12,
                    // the entry starts at chunk byte 52 and is recorded as 53.
                    newEntryOffsets[ID - m_FirstMissingID] = chunkOffset + bucketBuffer.Length + 1;

                    bucketBuffer.AddRange(m_ChunkBuffer.GetUnderlyingBuffer(), startOffset, cursor.Position - startOffset);

                    chunkRef = cursor.ReadInt32();
                }

                if (bucketBuffer.Length > 0)
                    writer.Write(bucketBuffer.GetUnderlyingBuffer(), 0, bucketBuffer.Length);

                chunkOffset += bucketBuffer.Length;
                fileChunkEnds[bucket] = chunkOffset;
            }

            var end = fileStream.Position;
            fileStream.Position = headerStart;
            writer.Write(fileChunkEnds.ToByteArray());
            writer.Write(newEntryOffsets.ToByteArray());
            fileStream.Position = end;
        }

        /// <summary>
        /// Uses the same hash as the read-only volumes, so hashes stored in the parent chain
        /// compare equal.
        /// </summary>
        int IHashTable<ByteSlice>.GetOrAddId(ByteSlice buffer, Direction direction, bool addIfMissing, out bool addedEntry)
        {
            return FindOrAdd(buffer, ComputeHash(buffer), direction, addIfMissing, out addedEntry);
        }

        /// <summary>
        /// Follows the same id rules as the read-only volume, but offsets here are direct buffer
        /// positions, valid from 1 because byte 0 is the sentinel.
        /// </summary>
        public ByteSlice GetValue(int ID, Direction direction)
        {
            if (ID < m_FirstMissingID)
            {
                if (direction == Direction.Backward && parent != null)
                    return parent.GetValue(ID, direction);
                return default(ByteSlice);
            }

            if (ID - m_FirstMissingID >= m_EntryOffsets.Length)
                return default(ByteSlice);

            var start = m_EntryOffsets[ID - m_FirstMissingID];
            if (start <= 0 || start > m_ChunkBuffer.Length)
                return default(ByteSlice);
            
            var cursor = new BufferReader(m_ChunkBuffer.GetUnderlyingBuffer(), start + 4/* skip CRC*/);

            cursor.ReadLeb128(false); //ID
            var length = (int) cursor.ReadLeb128(false);

            return new ByteSlice(m_ChunkBuffer.GetUnderlyingBuffer(), cursor.Position, length);
        }

        public bool CanWrite => true;
    }

}
