/*
 * Interns keys made of several names as integer ids. Each name's identifier and optional qualifier
 * are interned as UTF-8 in a string store. Their ids are packed as varints into a byte sequence,
 * and that sequence is interned in a second store whose id identifies the key; ReadInto reverses
 * these steps. Saving writes a small header, then the string store, then the encoded store, which
 * is the order the static Load reads them back in.
 */
using System;
using System.IO;
using System.Text;
using MeldeTia.Collections;
using ZalmeZa.SymbolIndexes;

/// <summary>
///     Stores IndexableName-formatted strings in memory and can load/save them for reuse by library consumers.
/// </summary>
public class SymbolIndex : IHashTable<FileKey>, IStreamSource
{
    /// <summary>
    /// Selects the extra data kept per name: the Read bit puts a subtype in the low bits of a
    /// second varint, and the Write bit puts a qualifier's string id above it.
    /// </summary>
    private readonly AccessFlags m_Flags;
    private readonly IHashTable<ByteSlice> m_StringStore;
    private readonly IHashTable<ByteSlice> m_EncodedStore;
    private readonly int m_SubtypeBits;
    private readonly int m_SubtypeMask;

    private const int FormatVersion = 1;

    public bool CanRead
    {
        get { return m_StringStore.CanRead || m_EncodedStore.CanRead; }
    }

    public bool CanWrite
    {
        get { return m_StringStore.CanWrite && m_EncodedStore.CanWrite; }
    }

    public int FirstId
    {
        get { return m_EncodedStore.FirstId; }
    }

    public int EndId
    {
        get { return m_EncodedStore.EndId; }
    }
            
    private SymbolIndex(AccessFlags indexedFields, IHashTable<ByteSlice> stringStore, IHashTable<ByteSlice> encodedStore, int subtypeBits)
    {
        m_Flags = indexedFields;
        m_StringStore = stringStore; m_EncodedStore = encodedStore;
        // A non-positive width picks the smallest width whose 1 << bits exceeds 6: the loop stops
        // at 3 because 8 > 6, giving mask 7.
        if (subtypeBits > 0)
            m_SubtypeBits = subtypeBits;
        else
            while ((1 << m_SubtypeBits) <= 6)
                ++m_SubtypeBits;
        m_SubtypeMask = (1 << m_SubtypeBits) - 1;
    }

    /// <summary>
    /// hostedVolume must be null or a loaded index, because its stores are cast to read-only
    /// volumes; new ids continue after its ranges.
    /// </summary>
    public static SymbolIndex CreateWritable(AccessFlags indexedFields, SymbolIndex hostedVolume)
    {
        return new SymbolIndex(indexedFields, VolumeFactory.WrapWritable(hostedVolume?.m_StringStore), VolumeFactory.WrapWritable(hostedVolume?.m_EncodedStore), -1);
    }

    /// <summary>
    /// previousVolume must be the index this file was built on, or null if it had none; the stores
    /// check this and throw otherwise.
    /// </summary>
    public static SymbolIndex Load(SymbolIndex previousVolume, Stream fileStream)
    {
        var reader = new BinaryReader(fileStream);
        var version = reader.ReadInt32();
        if (version != FormatVersion)
            throw new Exception("Unsupported format version: " + version);

        var flags = (AccessFlags) reader.ReadInt32();
        var bits = reader.ReadInt32();
        return new SymbolIndex(flags, VolumeFactory.WrapReadOnly(previousVolume?.m_StringStore, fileStream), VolumeFactory.WrapReadOnly(previousVolume?.m_EncodedStore, fileStream), bits);
    }

    /// <summary>
    /// Returns false without touching entry when the id has no bytes. Otherwise it decodes one name
    /// per pass until the slice's end, because the slice lies inside a larger shared buffer.
    /// </summary>
    public bool ReadInto(int ID, Direction direction, ref FileKey entry)
    {
        var buffer = m_EncodedStore.GetValue(ID, direction);
        if (buffer.length == 0)
            return false;

        entry.Clear();
        var reader = new BinaryBlockReader(buffer.data, buffer.offset, -1);

        while (reader.position < buffer.EndOffset)
        {
            var stringID = (int)reader.ReadVarint(false);
            var str = m_StringStore.GetValue(stringID, direction);

            var symbolName = str.IsEmpty ? null : Encoding.UTF8.GetString(str.data, str.offset, str.length);
            var subtype = IndexableNameSubtype.None;
            string qualifier = null;

            if (m_Flags != 0)
            {
                long value = reader.ReadVarint(false);
                if ((m_Flags & AccessFlags.Read) != 0)
                {
                    // Example with 3 bits: value 42 gives subtype 42 & 7 = 2, then qualifier id 42
                    // >> 3 = 5.
                    subtype = (IndexableNameSubtype)(byte)(value & m_SubtypeMask);
                    value >>= m_SubtypeBits;
                }
                if ((m_Flags & AccessFlags.Write) != 0)
                {
                    str = m_StringStore.GetValue((int) value, direction);
                    if (!str.IsEmpty)
                        qualifier = Encoding.UTF8.GetString(str.data, str.offset, str.length);
                }
            }

            entry.AddName(symbolName, subtype, qualifier);
        }

        return true;
    }

    public int LookupName(string str, Direction direction, bool addIfMissing)
    {
        bool throwaway;
        return m_StringStore.GetOrAddId(ByteSlice.FromBytes(Encoding.UTF8.GetBytes(str ?? "")), direction, addIfMissing, out throwaway);
    }

    public int GetOrAddId(FileKey symbol, Direction direction, bool addIfMissing, out bool addedEntry)
    {
        int temp;
        return Lookup(symbol, direction, addIfMissing, out temp, out addedEntry);
    }

    /// <summary>
    /// Strings are always looked up Backward so that names held by older volumes keep their ids;
    /// only the encoded key uses the caller's direction. Returns -1 when a string is missing and
    /// addIfMissing is false; id receives the last name's identifier id.
    /// </summary>
    public int Lookup(FileKey symbol, Direction direction, bool addIfMissing, out int id, out bool addedEntry)
    {
        var encodedSymbol = new CompactArray<byte>(1024, 4, 3);

        id = 0;
        addedEntry = false;

        for (int i = 0; i < symbol.NamesUsed; ++i)
        {
            var entry = symbol[i];

            bool throwaway;
            id = m_StringStore.GetOrAddId(ByteSlice.FromBytes(Encoding.UTF8.GetBytes(entry.Identifier ?? "")), Direction.Backward, addIfMissing, out throwaway);
            if (id < 0 && !addIfMissing)
                return -1;
            VarintExtensions.WriteVarint(encodedSymbol, id, false);

            if (m_Flags != 0)
            {
                long varInt = 0;
                if ((m_Flags & AccessFlags.Write) != 0)
                {
                    varInt = m_StringStore.GetOrAddId(ByteSlice.FromBytes(Encoding.UTF8.GetBytes(entry.Qualifier ?? "")), Direction.Backward, addIfMissing, out throwaway);
                    if (varInt < 0)
                        return -1;
                }

                if ((m_Flags & AccessFlags.Read) != 0)
                    varInt = (varInt << m_SubtypeBits) | ((byte)entry.Subtype & m_SubtypeMask);

                VarintExtensions.WriteVarint(encodedSymbol, varInt, false);
            }
        }

        // A key with no names encodes to zero bytes, which both volume kinds answer with id 0
        // without storing anything.
        return m_EncodedStore.GetOrAddId(new ByteSlice(encodedSymbol.GetUnderlyingBuffer(), 0, encodedSymbol.Length), direction, addIfMissing, out addedEntry);
    }

    /// <summary>
    /// Writes the version, the flags and the subtype width, then both stores; the static Load reads
    /// them in this same order.
    /// </summary>
    public void Load(Stream fileStream)
    {
        var writer = new BinaryWriter(fileStream);
        writer.Write(FormatVersion);
        writer.Write((int) m_Flags);
        writer.Write(m_SubtypeBits);
        m_StringStore.Load(fileStream);
        m_EncodedStore.Load(fileStream);
    }

    public FileKey GetValue(int ID, Direction direction)
    {
        FileKey entry = default(FileKey);
        if (!ReadInto(ID, direction, ref entry))
            entry = default(FileKey);
        return entry;
    }
}

public static class HashTableExtensions
{
    public static int Lookup<T>(this IHashTable<T> table, T value, Direction direction, bool addIfMissing)
    {
        bool addedEntry;
        return table.GetOrAddId(value, direction, addIfMissing, out addedEntry);
    }
}
