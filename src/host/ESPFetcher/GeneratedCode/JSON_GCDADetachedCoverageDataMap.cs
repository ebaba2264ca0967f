/*
 * Holds one detached gcov_info image: its raw bytes, the slots in them that are pointers, and the
 * symbol names some of those slots refer to. Version and FileName read fields back from the header
 * at the start of Data.
 */
using System;
using System.Linq;

public struct ObjectCoverage
{
    public byte[] Data;
    public ObjectCoverage.Relocation[] Relocations;
    public ObjectCoverage.SymbolEntry[] Symbols;

    /// <summary>
    /// Reads the version from four bytes. For example, {0,'2','3','B'} gives major ('B'-'A')*10 + 3
    /// = 13 and minor 2, so "13.2"; fewer than four bytes give "???".
    /// </summary>
    public static string ParseVersion(byte[] src)
    {
        if (src == null || src.Length < 4)
            return @"???";
        int majorVersion = (src[3] - 'A') * 10 + (src[2] - '0');
        int minorVersion = src[1] - '0';
        return string.Format(@"{0}.{1}", majorVersion, minorVersion);
    }

    public string Version { get { return ParseVersion(Data); } }

    public bool IsValid
    {
        get { return Data != null && Relocations != null && Symbols != null; }
    }

    public int? ReadRelocValue(ObjectCoverage.Relocation reloc)
    {
        if (Data == null || reloc.Offset + 4 >= Data.Length)
            return null;
        return BitConverter.ToInt32(Data, (int)reloc.Offset);
    }

    public string FileName
    {
        get
        {
            // Follows the writer's layout: the filename slot is the fourth word, or the fifth from
            // 12.0 on. It must carry a Data relocation whose stored value is the string's offset
            // in Data.
            int filenameOffset = 3 * 4;
            if (NaturalStringComparer.Compare(Version, "12.0", false) >= 0)
                filenameOffset += 1 * 4; //Checksum
            var reloc = Relocations?.Where(r => r.Offset == filenameOffset).Select(r => (ObjectCoverage.Relocation?)r).FirstOrDefault();
            if (Data != null && reloc != null && reloc.Value.Kind == RelocKind.Data)
            {
                if (reloc.Value.Offset < Data.Length)
                {
                    //The relocation designates the offset in Data
                    int index = ReadRelocValue(reloc.Value).GetValueOrDefault();
                    int endOfString = index;
                    while (endOfString < Data.Length && Data[endOfString] != 0)
                        endOfString++;
                    string file = System.Text.Encoding.UTF8.GetString(Data, index, endOfString - index).TrimEnd('\0');
                    return file;
                }
            }
            return null;
        }
    }

    public override string ToString()
    {
        return FileName ?? base.ToString();
    }

    public struct Relocation
    {
        public uint Packed;
        /// <summary>
        /// The kind is packed into the top 4 bits and the offset into the low 28; for example,
        /// String at offset 16 gives 0x10000010. Larger offsets lose their high bits.
        /// </summary>
        public uint Offset { get { return Packed & 0xFFFFFFFu; } }
        public RelocKind Kind { get { return (RelocKind)(Packed >> 28); } }
        public Relocation(RelocKind kind, int offset)
        {
            Packed = ((uint)kind << 28) | ((uint)offset & 0xFFFFFFFu);
        }
        public override string ToString()
        {
            return string.Format(@"@{0}: {1}", Offset, Kind);
        }
    }

    public struct SymbolEntry
    {
        public string Name;
        public int Size;
        public ulong Value;

        /// <summary>
        /// Set to -1 for string targets, where no length applies.
        /// </summary>
        public bool IsUnsized { get { return Size == -1; } }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Data slots hold an offset within Data; String slots hold an index into Symbols.
    /// </summary>
    public enum RelocKind
    {
        Data = 0,
        String = 1,
    }
}
