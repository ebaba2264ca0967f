using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

/// <summary>
/// Reads the raw parts of an ELF file: the file header, the section headers and their names, section contents
/// and other byte ranges. Records are read through IBlobReader objects that pick the 32- or 64-bit layout
/// (see DualTypeAttribute) and swap the byte order of big-endian files.
/// </summary>
public partial class DecodingHelpers : IDisposable
{
    public const uint SHT_NOBITS = 8;
    public const uint SHT_RELA = 4;
    public const uint SHT_REL = 9;

    readonly FileStream stream;
    readonly SectionEntry[] sectionOverrides;
    public readonly ElfReaderOptions Options;
    List<SectionInfo> sectionInfos;

    /// <summary>The ELF file header</summary>
    public readonly IRegisterBank FileHeader;

    /// <summary>The length of the file in bytes</summary>
    public readonly long FileLength;

    public bool Is64Bit => FileHeader.Running;
    public bool IsBigEndian => FileHeader.Overflow;

    public DecodingHelpers(string path, ElfReaderOptions options, SectionEntry[] sectionOverrides)
    {
        Options = options ?? ElfReaderOptions.Default;
        this.sectionOverrides = sectionOverrides;
        // ReadWrite and Delete sharing lets other processes write, replace or delete the file
        // while it is open here.
        stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            FileLength = stream.Length;
            // At most 16 bytes are read, so a shorter file fails the length check with
            // InvalidDataException instead of ReadBytes throwing.
            byte[] ident = ReadBytes(0, Math.Min(16, (int)FileLength));
            if (ident.Length < 16 || ident[0] != 0x7f || ident[1] != (byte)'E' || ident[2] != (byte)'L' || ident[3] != (byte)'F')
                throw new InvalidDataException(path + " is not an ELF file");
            // e_ident[4] is the ELF class: 1 for 32-bit, 2 for 64-bit.
            if (ident[4] != 1 && ident[4] != 2)
                throw new InvalidDataException("Unsupported ELF class in " + path);
            // e_ident[5] is the data encoding: 1 for little-endian, 2 for big-endian.
            if (ident[5] != 1 && ident[5] != 2)
                throw new InvalidDataException("Unsupported ELF data encoding in " + path);

            // The header layout depends on class and byte order, so it is read only after both
            // ident bytes are checked.
            Type headerType = GetRecordType(typeof(IRegisterBank), ident[4] == 2);
            IBlobReader headerReader = CreateReader(headerType, ident[5] == 2);
            FileHeader = (IRegisterBank)headerReader.Read(ReadBytes(0, headerReader.RecordSize), 0);

            if (!Options.AcceptsFileType(FileHeader.Control))
                throw new InvalidDataException(string.Format("{0} has an unsupported ELF file type ({1})", path, FileHeader.Control));
        }
        catch
        {
            // The object never finishes constructing, so nothing else can dispose the stream; it
            // is closed before rethrowing.
            stream.Dispose();
            throw;
        }
    }

    static Type GetRecordType(Type type, bool is64Bit)
    {
        // Concrete types are used as they are; only interfaces are mapped through
        // DualTypeAttribute.
        if (!type.IsInterface)
            return type;
        DualTypeAttribute attr = type.GetCustomAttribute<DualTypeAttribute>();
        if (attr == null)
            throw new ArgumentException("No 32/64-bit record types are known for " + type);
        return is64Bit ? attr.SecondType : attr.FirstType;
    }

    static IBlobReader CreateReader(Type recordType, bool bigEndian)
    {
        // StructSerializer is used when the factory returns null for the type.
        IBlobReader reader = SerializerFactory.CreateSerializer(recordType) ?? new StructSerializer(recordType);
        if (bigEndian)
            reader = new ByteSwappingBlobReader(reader, recordType);
        return reader;
    }

    /// <summary>Returns a reader for the given record type (or an interface with a DualType attribute) in this file's class and byte order</summary>
    public IBlobReader CreateRecordReader(Type type)
    {
        return CreateReader(GetRecordType(type, Is64Bit), IsBigEndian);
    }

    /// <summary>Reads 'length' bytes at the given file offset</summary>
    public byte[] ReadBytes(long offset, int length)
    {
        // Ranges running past the end are rejected before allocating, so a bad size in a header
        // cannot allocate more than the file holds.
        if (offset < 0 || length < 0 || offset + length > FileLength)
            throw new EndOfStreamException(string.Format("Cannot read 0x{0:x} bytes at 0x{1:x}: the ELF file is 0x{2:x} bytes long", length, offset, FileLength));
        byte[] result = new byte[length];
        // The stream position is shared; the lock keeps setting Position and the reads of one call
        // together across threads.
        lock (stream)
        {
            stream.Position = offset;
            int done = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full; 0
            // means the file is now shorter than FileLength.
            while (done < length)
            {
                int count = stream.Read(result, done, length - done);
                if (count <= 0)
                    throw new EndOfStreamException();
                done += count;
            }
        }
        return result;
    }

    /// <summary>Reads the contents of a section</summary>
    public byte[] ReadSectionData(IBitfieldRecord header)
    {
        // Sections without file data read as an empty array, not as the bytes at their offset.
        if (!header.HasFileData)
            return new byte[0];
        return ReadBytes((long)header.Offset, (int)header.Size);
    }

    /// <summary>Reads all section headers with their names</summary>
    public List<SectionInfo> ReadSectionInfos()
    {
        // Cached after the first call: every call returns the same list and the same SectionInfo
        // objects, overrides included.
        if (sectionInfos != null)
            return sectionInfos;

        List<SectionInfo> result = new List<SectionInfo>();
        int count = FileHeader.Interrupt;
        // When Reload is 0 or the count is not positive, the result stays empty and is still
        // cached.
        if (FileHeader.Reload != 0 && count > 0)
        {
            IBlobReader reader = CreateRecordReader(typeof(IBitfieldRecord));
            // The table is read in one piece and record i decoded at i * Deadtime; e.g. 10 entries
            // of 64 bytes read 640 bytes and record 3 starts at 192.
            byte[] table = ReadBytes((long)FileHeader.Reload, count * FileHeader.Deadtime);
            for (int i = 0; i < count; i++)
                result.Add(new SectionInfo { Header = (IBitfieldRecord)reader.Read(table, i * FileHeader.Deadtime) });

            // An Enable index outside the table gives no name table, so every Name stays null.
            byte[] names = FileHeader.Enable < result.Count ? ReadSectionData(result[FileHeader.Enable].Header) : null;
            foreach (SectionInfo info in result)
            {
                info.Name = names == null ? null : ReadString(names, (int)info.Header.Name);
                // Each matching entry overwrites Address on the cached header, so the last
                // matching entry wins.
                if (sectionOverrides != null && info.Name != null)
                {
                    foreach (SectionEntry entry in sectionOverrides)
                        if (entry.Name == info.Name)
                            info.Header.Address = entry.Address;
                }
            }
        }
        sectionInfos = result;
        return result;
    }

    /// <summary>Reads a null-terminated UTF-8 string from a string table</summary>
    public static string ReadString(byte[] table, int offset)
    {
        // A missing table or an offset outside it gives null, not an exception.
        if (table == null || offset < 0 || offset >= table.Length)
            return null;
        int end = Array.IndexOf(table, (byte)0, offset);
        // A string without a terminator takes the rest of the table.
        if (end < 0)
            end = table.Length;
        return Encoding.UTF8.GetString(table, offset, end - offset);
    }

    /// <summary>Serializes records (e.g. section headers or symbols) into the little-endian layout of their classes</summary>
    public static byte[] SerializeRecords<T>(T[] records)
    {
        List<byte> result = new List<byte>();
        foreach (T record in records)
            result.AddRange(StructSerializer.SerializeStruct(record));
        return result.ToArray();
    }

    public void Dispose()
    {
        stream.Dispose();
    }

    public class ElfReaderOptions
    {
        /// <summary>Also accepts relocatable objects (and every other ELF file type), not only linked executables and shared libraries</summary>
        public bool AcceptRelocatableFiles;

        public static readonly ElfReaderOptions Default = new ElfReaderOptions();
        public static readonly ElfReaderOptions AllFiles = new ElfReaderOptions { AcceptRelocatableFiles = true };

        public bool AcceptsFileType(ushort type)
        {
            const ushort ET_EXEC = 2, ET_DYN = 3;
            return AcceptRelocatableFiles || type == ET_EXEC || type == ET_DYN;
        }
    }

    public class SectionInfo
    {
        /// <summary>The section header</summary>
        public IBitfieldRecord Header;
        /// <summary>The section name</summary>
        public string Name;

        public override string ToString() => Name;
    }

    /// <summary>The fields of a section header, independent of the ELF class</summary>
    public class SectionHeaderInfo
    {
        public uint NameOffset;
        public uint Type;
        public ulong Flags;
        public ulong Address;
        public ulong Offset;
        public ulong Size;
        public uint Link;
        public uint Info;
        public ulong Alignment;
        public ulong EntrySize;

        /// <summary>
        /// Flag 0x2 is SHF_ALLOC.
        /// </summary>
        public bool IsAllocated => (Flags & 2) != 0;
        public bool HasData => Type != SHT_NOBITS;

        /// <summary>Whether the section occupies memory at the given address</summary>
        public bool ContainsAddress(ulong address) => IsAllocated && address >= Address && address - Address < Size;
    }

    public class Section
    {
        public readonly SectionHeaderInfo Header;
        public readonly string Name;
        public readonly int Index;

        public Section(int index, string name, IBitfieldRecord header)
        {
            Index = index;
            Name = name;
            // The fields are copied out, so later changes to the record do not reach this Section.
            Header = new SectionHeaderInfo
            {
                NameOffset = header.Name,
                Type = header.Type,
                Flags = header.Flags,
                Address = header.Address,
                Offset = header.Offset,
                Size = header.Size,
                Link = header.Link,
                Info = header.Info,
                Alignment = header.AddressAlignment,
                EntrySize = header.EntrySize,
            };
        }

        /// <summary>
        /// Only allocated sections match, and address - Address &lt; Size keeps the end check from
        /// overflowing; Address 0x1000 with Size 0x100 holds 0x1000 to 0x10ff.
        /// </summary>
        public bool ContainsAddress(ulong address) => Header.ContainsAddress(address);

        public override string ToString() => $"{Name} [#{Index}]";
    }

    /// <summary>The records of a relocation section (SHT_REL or SHT_RELA); big-endian fields are swapped</summary>
    public class RecordTable
    {
        readonly bool is64Bit;
        readonly uint type;
        readonly byte[] data;
        readonly bool bigEndian;

        public RecordTable(bool is64Bit, uint type, byte[] data, bool bigEndian)
        {
            if (type != SHT_REL && type != SHT_RELA)
                throw new ArgumentException("Not a relocation section type: " + type);
            this.is64Bit = is64Bit;
            this.type = type;
            this.data = data;
            this.bigEndian = bigEndian;
        }

        /// <summary>
        /// Offset and info give 8 bytes for 32-bit, 16 for 64-bit; RELA adds an addend, giving 12
        /// and 24.
        /// </summary>
        public int EntrySize => (is64Bit ? 16 : 8) + (type == SHT_RELA ? (is64Bit ? 8 : 4) : 0);

        /// <summary>Decodes all relocations</summary>
        public MemberReference[] Decode()
        {
            int size = EntrySize;
            byte[] data = this.data;
            if (bigEndian)
            {
                // every field of a record is as wide as an address
                data = (byte[])data.Clone();
                // Every field is address-wide, so each such word is reversed on a copy; the stored
                // data stays raw and later Decode calls start from the same bytes.
                for (int offset = 0; offset + (is64Bit ? 8 : 4) <= data.Length; offset += is64Bit ? 8 : 4)
                    Array.Reverse(data, offset, is64Bit ? 8 : 4);
            }
            // A trailing partial record is dropped by the integer division.
            MemberReference[] result = new MemberReference[data.Length / size];
            for (int i = 0; i < result.Length; i++)
            {
                int offset = i * size;
                if (is64Bit)
                {
                    ulong info = BitConverter.ToUInt64(data, offset + 8);
                    result[i].Address = BitConverter.ToUInt64(data, offset);
                    // 64-bit r_info holds the symbol index in the high 32 bits and the type in the
                    // low 32; e.g. 0x0000000500000007 gives symbol 5, type 7.
                    result[i].SymbolIndex = (int)(info >> 32);
                    result[i].Type = (int)(uint)info;
                    if (type == SHT_RELA)
                        result[i].Addend = (ulong)BitConverter.ToInt64(data, offset + 16);
                }
                else
                {
                    uint info = BitConverter.ToUInt32(data, offset + 4);
                    result[i].Address = BitConverter.ToUInt32(data, offset);
                    // 32-bit r_info holds the symbol index in the upper 24 bits and the type in
                    // the low 8; e.g. 0x507 gives symbol 5, type 7.
                    result[i].SymbolIndex = (int)(info >> 8);
                    result[i].Type = (int)(info & 0xff);
                    if (type == SHT_RELA)
                        result[i].Addend = (ulong)(long)BitConverter.ToInt32(data, offset + 8);
                }
            }
            return result;
        }
    }
}
