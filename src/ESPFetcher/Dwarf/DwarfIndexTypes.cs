using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Resolves type references (GlobalTypeRef) to debug types: the type tables and their caches implement it</summary>
public interface IFactoryProvider
{
    DebugType Create(GlobalTypeRef typeRef);
}

/// <summary>Compares two type references while types are being deduplicated; may rewrite a local reference to the matching global one</summary>
public interface IRangeComparer
{
    bool Compare(ref GlobalTypeRef first, ref GlobalTypeRef second);
}

/// <summary>Reads the address ranges (DW_AT_ranges) of an entry of a unit: the .debug_ranges and .debug_rnglists readers</summary>
public interface IRangeProvider : IQueryProvider
{
    /// <summary>The ranges at the given offset of the range list section, for an entry of the given unit</summary>
    IEnumerable<AddressRange> GetRange(DebugSymbolFile container, ulong rangeListOffset) => Query(container.CompileUnit, (long)rangeListOffset);
}

/// <summary>What a DwarfIndexCache holds; stored in the cache file and checked on load</summary>
[Flags]
public enum CacheFlags
{
    None = 0,
    IncludeFunctions = 1,
    IncludeVariables = 2,
    /// <summary>Build the address-to-entry table (GetSymbolAt)</summary>
    BuildAddressRanges = 4,
    /// <summary>Symbols without debug info get their address ranges from the ELF symbol table</summary>
    UseSymbolTableRanges = 8,
    Default = IncludeFunctions | IncludeVariables | BuildAddressRanges | UseSymbolTableRanges,
}

/// <summary>An address and the offset of the record describing it (e.g. a .debug_frame FDE for the code at Address); stored as LEB128 deltas</summary>
public struct AddressDelta
{
    /// <summary>The address (relocated with the sections)</summary>
    public ulong Address;
    /// <summary>The offset of the record (e.g. the FDE within .debug_frame)</summary>
    public long RecordOffset;

    public AddressDelta(ulong address, long recordOffset)
    {
        Address = address;
        RecordOffset = recordOffset;
    }

    public void WriteDelta(Stream stream, ref ulong lastAddress, ref long lastOffset)
    {
        // The unsigned difference is cast to long, so an address below the previous one gives a
        // negative delta (last 0x1000, next 0x0FF0 gives -16). The reader and writer must start
        // from the same lastAddress and lastOffset and visit entries in the same order.
        IoExtensions.WriteVarInt(stream, (long)(Address - lastAddress));
        IoExtensions.WriteVarInt(stream, RecordOffset - lastOffset);
        // Each delta is relative to the entry just written, so the next call encodes against this
        // one.
        lastAddress = Address;
        lastOffset = RecordOffset;
    }

    public static AddressDelta ReadDelta(Stream stream, ref ulong lastAddress, ref long lastOffset)
    {
        // Adding the signed delta as ulong wraps modulo 2^64, so a negative delta restores a lower
        // address exactly.
        lastAddress += (ulong)BinaryStreamReader.ReadSignedLeb128(stream);
        lastOffset += BinaryStreamReader.ReadSignedLeb128(stream);
        return new AddressDelta(lastAddress, lastOffset);
    }

    public override string ToString() => $"0x{Address:x8} => @0x{RecordOffset:x}";
}

/// <summary>
/// A section of the image a DwarfIndexCache was built for. RelativeAddress is the address the symbols were built with,
/// Address the one the section is loaded at (they differ once the sections are relocated).
/// </summary>
public struct ImageSectionInfo
{
    public string Name;
    public ulong Address;
    public ulong RelativeAddress;
    public ulong RawSize;

    public ImageSectionInfo(string name, ulong address, ulong size)
    {
        Name = name;
        // RelativeAddress starts equal to Address; only relocation moves Address away from it.
        Address = RelativeAddress = address;
        RawSize = size;
    }

    /// <summary>The allocated sections of an ELF file</summary>
    public static ImageSectionInfo[] FromFile(ElfContext file)
    {
        var result = new List<ImageSectionInfo>();
        foreach (var section in file.Sections)
            if (section.Header.IsAllocated)
                result.Add(new ImageSectionInfo(section.Name, section.Header.Address, section.Header.Size));
        return result.ToArray();
    }

    /// <summary>
    /// The field order must match Read.
    /// </summary>
    public void Write(BinaryWriter writer)
    {
        // A null name is stored as an empty string, and Read turns an empty string back into null,
        // so an empty name also reads back as null.
        writer.Write(Name ?? "");
        writer.Write(Address);
        writer.Write(RelativeAddress);
        writer.Write(RawSize);
    }

    public void Read(BinaryReader reader)
    {
        Name = reader.ReadString();
        if (Name == "")
            Name = null;
        Address = reader.ReadUInt64();
        RelativeAddress = reader.ReadUInt64();
        RawSize = reader.ReadUInt64();
    }

    public override string ToString() => $"{Name}: 0x{Address:x8} ({RawSize} bytes)";
}

/// <summary>The size reports of the partitions (memories) of one firmware image, by partition name</summary>
public class SizeReportSet
{
    public readonly Dictionary<string, SizeReport> Reports = new Dictionary<string, SizeReport>();


    public override string ToString() => string.Join(", ", Reports.Values);
}

public partial class DecodingHelpers
{
    /// <summary>An address range of a firmware image that a size report covers (a memory, or one or more sections)</summary>
    public class ModulePartition
    {
        public readonly string Name;
        public readonly ulong Start;
        public readonly long Size;

        public ModulePartition(string name, ulong start, long size)
        {
            Name = name;
            Start = start;
            Size = size;
        }

        public ModulePartition(Section section) : this(section.Name, section.Header.Address, (long)section.Header.Size)
        {
        }

        /// <summary>
        /// Subtracting Start avoids overflow in Start + Size. Example: Start 0x3FF80000, Size
        /// 0x2000 holds 0x3FF81FFF but not 0x3FF82000.
        /// </summary>
        public bool Contains(uint address) => address >= Start && address - Start < (ulong)Size;

        public override string ToString() => $"{Name}: 0x{Start:x8} ({Size} bytes)";
    }
}

/// <summary>Reads a location list (.debug_loc or .debug_loclists) at an offset</summary>
public interface ITokenRunner
{
    LocationListEntry[] Run(long offset, ulong baseAddress, bool readProgram);
}
