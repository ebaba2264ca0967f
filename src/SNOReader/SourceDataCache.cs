/*
 * Stores the debug symbols of one DWARF compile unit as a packed array of fixed-size records plus
 * a shared string table, and builds that array from the unit's entries. Create walks the unit with
 * DwarfSymbolBuilder. The builder turns subprogram, variable and type entries into SymbolEntry
 * trees and type-table items, links declarations to their definitions, and may load line info
 * before encoding. The accessors then read and patch fields directly in the byte array, at the
 * offsets DebugRecord defines. Serialize and Read round-trip that layout. LineTable keeps
 * per-method call-site offsets as varint deltas, and two small visitors search a unit for
 * variables or for the innermost inlined call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using DwarfConstants = ZalmeZa.ELFParser.DwarfConstants;

public partial class DebugSymbolFile
{
    /// <summary>
    /// Chooses which optional tail fields every record carries; it is fixed at construction and
    /// alone determines _recordSize, so _data must have been encoded with the same flags.
    /// </summary>
    private readonly SymbolFileFlags _flags;
    /// <summary>
    /// Bytes per record as computed by GetRecordSize: 33 with no flags, 37 with HasOffsets only, 41
    /// with WideEntries only, 45 with both.
    /// </summary>
    private readonly int _recordSize;
    /// <summary>
    /// Count of root-level records. In hierarchical builds AssignIndices numbers all roots before
    /// any child, so roots occupy indices 0 to _topLevelCount - 1.
    /// </summary>
    private readonly int _topLevelCount;
    /// <summary>
    /// Parsed line program for the unit. It is null for files produced by Read, and Serialize
    /// refuses to run while it is set.
    /// </summary>
    public readonly LineTableReader.LineTable LineInfo;
    public readonly string FileName;
    public readonly FileTable NameResolver;
    public CompileUnitInfo CompileUnit;
    /// <summary>
    /// Per-method call-site table built from inline sites. It is the default (invalid) value when
    /// inline tracking was off or no site had a method index.
    /// </summary>
    public readonly LineTable AddressRanges;
    /// <summary>
    /// Records stored back to back: record i starts at byte i * _recordSize. SetAddress and
    /// SetTypeReference patch it in place, so every DebugEntry that shares this file sees the
    /// change.
    /// </summary>
    private readonly byte[] _data;
    private readonly StringTable _strings;
    /// <summary>
    /// Written first by Serialize and checked first by Read, which throws on any other value.
    /// </summary>
    private const int FormatVersion = 3;
    /// <summary>
    /// Sentinel meaning "no address". Record defaults, line-program offsets and InlineFinder bounds
    /// all use it, so real address values must never equal ulong.MaxValue.
    /// </summary>
    public const ulong NoAddress = ulong.MaxValue;

    /// <summary>
    /// Provider passed at construction (the type table from BuildSymbolFile or Read); SetModule can
    /// replace it later.
    /// </summary>
    public IFactoryProvider Module { get; private set; }

    /// <summary>
    /// True when records carry ChildStart and ChildCount; only the hierarchical build mode sets
    /// WideEntries. GetRange is meaningful only when this is true.
    /// </summary>
    public bool HasWideEntries
    {
        get
        {
            return (_flags & SymbolFileFlags.WideEntries) != 0;
        }
    }

    /// <summary>
    /// The write order must match Read exactly: version, file name, a zero line count, flags,
    /// top-level count, compile-unit info, record blob, string blob, then the address-range index
    /// blob and its data blob, which LineTable.Read consumes as a pair.
    /// </summary>
    internal void Serialize(BinaryWriter writer)
    {
        // Line info has no serialized form, so a file that still holds it cannot be written.
        if (LineInfo != null)
        {
            throw new NotImplementedException("Serialization of symbol lists with line info is not implemented");
        }

        writer.Write(FormatVersion);
        writer.Write(FileName);
        // Count of serialized source lines, always zero here; Read throws if it finds anything
        // else.
        writer.Write(0);
        writer.Write((int)_flags);
        writer.Write(_topLevelCount);
        CompileUnit.Write(writer);
        WriteBlob(writer, _data);
        WriteBlob(writer, _strings.GetBytes());
        // Encode yields only the 8-byte pairs of method index and data start. The varint data
        // follows as a separate blob, so an invalid table writes two zero-length blobs.
        WriteBlob(writer, AddressRanges.Encode());
        WriteBlob(writer, AddressRanges.EncodedData);
    }

    /// <summary>
    /// Length-prefixed blob: a 32-bit length followed by the raw bytes. A null blob is written as
    /// length 0 with no bytes, so the reader gets an empty array back rather than null.
    /// </summary>
    private static void WriteBlob(BinaryWriter writer, byte[] blob)
    {
        writer.Write(blob != null ? blob.Length : 0);
        if (blob != null)
        {
            writer.Write(blob);
        }
    }

    public static bool IsSubprogramTag(DwarfConstants.dwarf_tag tag)
    {
        return tag == DwarfConstants.dwarf_tag.DW_TAG_subprogram;
    }

    public static bool IsLexicalBlockTag(DwarfConstants.dwarf_tag tag)
    {
        return tag == DwarfConstants.dwarf_tag.DW_TAG_lexical_block;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, DW_TAG_variable always matches, while
    /// DW_TAG_formal_parameter matches only when includeParameters is true.
    /// </summary>
    public static bool IsVariableOrParameterTag(DwarfConstants.dwarf_tag tag, bool includeParameters)
    {
        return tag == DwarfConstants.dwarf_tag.DW_TAG_variable || tag == DwarfConstants.dwarf_tag.DW_TAG_formal_parameter && includeParameters;
    }

    /// <summary>
    /// Reads the layout Serialize writes. It throws a plain Exception when the version differs or
    /// when source lines are present. The caller's type table becomes Module, and line info is
    /// always null in the result.
    /// </summary>
    internal static DebugSymbolFile Read(BinaryReader reader, FileTable fileTable, CompletedTypeTable typeTable)
    {
        if (reader.ReadInt32() != FormatVersion)
        {
            throw new Exception("Mismatching format version");
        }
        string fileName = reader.ReadString();
        if (reader.ReadInt32() != 0)
        {
            throw new Exception("Unsupported source lines found");
        }
        SymbolFileFlags flags = (SymbolFileFlags)reader.ReadInt32();
        int topLevelCount = reader.ReadInt32();
        CompileUnitInfo compileUnit = CompileUnitInfo.Read(reader);
        byte[] data = reader.ReadBytes(reader.ReadInt32());
        byte[] strings = reader.ReadBytes(reader.ReadInt32());
        // Consumes the two range blobs; if either is empty the table comes back as the default,
        // invalid value.
        LineTable addressRanges = LineTable.Read(reader);
        return new DebugSymbolFile(fileName, data, strings, fileTable, typeTable, null, flags, topLevelCount, compileUnit, addressRanges);
    }

    /// <summary>
    /// Decodes a full copy of record index, resolving its name indices through _strings. An index
    /// outside 0 to EntryCount - 1 yields default(DebugRecord), which has address 0 and a null Name
    /// rather than the Create defaults. Edits to the returned copy never reach _data.
    /// </summary>
    public DebugRecord GetRecord(int index)
    {
        if (index < 0 || index >= EntryCount)
        {
            return default(DebugRecord);
        }
        return DebugRecord.Read(new BufferReader(_data, index * _recordSize), _strings, _flags);
    }

    /// <summary>
    /// Linear scan that compares the 4 bytes at the position GetChildOffset returns. With
    /// HasOffsets set, that position holds FrameOffset as written by WriteTo, which is the entry's
    /// offset relative to the unit base. Without HasOffsets the offset is -1 and the method returns
    /// the default entry. The first match wins.
    /// </summary>
    public DebugEntry FindMethodByToken(int token)
    {
        // For example, with WideEntries and HasOffsets the compared field sits at byte 41 of each
        // 45-byte record.
        int offset = DebugRecord.GetChildOffset(_flags);
        if (offset < 0)
        {
            return default(DebugEntry);
        }
        for (int i = 0; i < EntryCount; i++)
        {
            if (BitConverter.ToInt32(_data, i * _recordSize + offset) == token)
            {
                return new DebugEntry(this, i);
            }
        }
        return default(DebugEntry);
    }

    /// <summary>
    /// Lazily decodes each record on every enumeration, so iterating twice decodes twice.
    /// </summary>
    public IEnumerable<DebugRecord> Records
    {
        get
        {
            for (int i = 0; i < EntryCount; i++)
            {
                yield return GetRecord(i);
            }
        }
    }

    /// <summary>
    /// Yields lightweight handles that refer back to this file by index, without decoding the
    /// records.
    /// </summary>
    public IEnumerable<DebugEntry> Entries
    {
        get
        {
            for (int i = 0; i < EntryCount; i++)
            {
                yield return new DebugEntry(this, i);
            }
        }
    }

    /// <summary>
    /// Adds every record with a usable direct address to a caller-owned map. Records that carry a
    /// ranges value come back as NoAddress from GetAddress and are skipped, as are zero addresses.
    /// A later record with the same address overwrites an earlier one, including entries from other
    /// files sharing the map.
    /// </summary>
    public void FillMethodMap(Dictionary<ulong, DebugEntry> map)
    {
        for (int count = EntryCount, i = 0; i < count; i++)
        {
            ulong address = GetAddress(i);
            if (address != 0ul && address != NoAddress)
            {
                map[address] = new DebugEntry(this, i);
            }
        }
    }

    /// <summary>
    /// Integer division; for example 450 bytes of 45-byte records gives 10 entries.
    /// </summary>
    internal int EntryCount { get { return _data.Length / _recordSize; } }

    /// <summary>
    /// Returns the stored start address, or NoAddress when the record's address field holds a
    /// ranges value marked by AlternateAddressFlag.
    /// </summary>
    public ulong GetAddress(int index)
    {
        ulong address;
        byte flags;
        address = GetAddressAndFlags(index, out flags);
        if ((flags & DebugRecord.DocFlags.AlternateAddressFlag) != 0)
        {
            address = NoAddress;
        }
        return address;
    }

    /// <summary>
    /// Reads the raw 8-byte address field at offset 0 whatever the flag says, and hands back the
    /// flags byte at offset 12 so callers can tell a start address from a ranges value.
    /// </summary>
    public ulong GetAddressAndFlags(int index, out byte flags)
    {
        flags = _data[index * _recordSize + DebugRecord.FlagsOffset];
        return BitConverter.ToUInt64(_data, index * _recordSize);
    }

    /// <summary>
    /// The file reference is the 4 bytes at offset 13, immediately after the flags byte.
    /// </summary>
    public MemberRef GetFileRef(int index)
    {
        return new MemberRef() { Value = BitConverter.ToUInt32(_data, index * _recordSize + DebugRecord.FileOffset) };
    }

    /// <summary>
    /// Leaves records that carry a ranges value untouched, so their alternate value is never
    /// overwritten. Otherwise it writes 8 bytes at the start of the record and leaves the flags
    /// byte as it was.
    /// </summary>
    public void SetAddress(int index, ulong address)
    {
        if ((_data[index * _recordSize + DebugRecord.FlagsOffset] & DebugRecord.DocFlags.AlternateAddressFlag) != 0)
        {
            return;
        }
        BitConverter.GetBytes(address).CopyTo(_data, index * _recordSize);
    }

    /// <summary>
    /// The child fields sit immediately after the fixed 33-byte part, at bytes 33 and 37. They
    /// exist only when WideEntries is set; otherwise these reads return FrameOffset or bytes of the
    /// next record.
    /// </summary>
    public void GetRange(int index, out int childStart, out int childCount)
    {
        childStart = BitConverter.ToInt32(_data, index * _recordSize + DebugRecord.RecordSize);
        childCount = BitConverter.ToInt32(_data, index * _recordSize + DebugRecord.RecordSize + 4);
    }

    /// <summary>
    /// The type reference is the 4 bytes at offset 8, between the address and the flags byte.
    /// </summary>
    public GlobalTypeRef GetTypeReference(int index)
    {
        return GlobalTypeRef.FromRaw(BitConverter.ToUInt32(_data, index * _recordSize + DebugRecord.TypeOffset));
    }

    /// <summary>
    /// Overwrites the 4-byte type field in place, for example after types are merged, without
    /// re-encoding the record.
    /// </summary>
    public void SetTypeReference(int index, GlobalTypeRef type)
    {
        BitConverter.GetBytes(type.Value).CopyTo(_data, index * _recordSize + DebugRecord.TypeOffset);
    }

    /// <summary>
    /// Encodes all records with one shared string table, so repeated names and linkage names are
    /// stored once. Each record is written at i * recordSize, using the same size calculation the
    /// constructor will apply to the result.
    /// </summary>
    private static byte[] EncodeRecords(DebugRecord[] records, SymbolFileFlags flags, out byte[] strings)
    {
        StringTableBuilder stringTable = new StringTableBuilder();
        int recordSize = DebugRecord.GetRecordSize(flags);
        byte[] data = new byte[records.Length * recordSize];
        for (int i = 0; i < records.Length; i++)
        {
            records[i].WriteTo(new BufferWriter(data, i * recordSize), flags, stringTable);
        }
        strings = stringTable.ToArray();
        return data;
    }

    internal void SetModule(CompletedTypeTable module)
    {
        Module = module;
    }

    /// <summary>
    /// Turns a DWARF high_pc into a length. Below version 4 a non-zero high_pc is treated as an end
    /// address: low 0x1000 and high 0x1040 give 0x40. From version 4 on, or when high_pc is zero,
    /// the value is returned as is, so 0x40 stays 0x40 and 0 stays 0.
    /// </summary>
    public static ulong ToRelativeAddress(ushort version, ulong lowPc, ulong highPc)
    {
        if (version < 4 && highPc != 0ul)
        {
            return highPc - lowPc;
        }
        return highPc;
    }

    /// <summary>
    /// Record size is derived from flags here. The data passed in must therefore have been encoded
    /// with the same flags, or every offset computed from _recordSize will be misaligned.
    /// </summary>
    public DebugSymbolFile(string fileName, byte[] data, byte[] strings, FileTable nameResolver, IFactoryProvider module, LineTableReader.LineTable lineInfo, SymbolFileFlags flags, int topLevelCount, CompileUnitInfo compileUnit, LineTable addressRanges)
    {
        _flags = flags;
        _recordSize = DebugRecord.GetRecordSize(flags);
        _topLevelCount = topLevelCount;
        LineInfo = lineInfo;
        FileName = fileName;
        _data = data;
        _strings = new StringTable(strings);
        NameResolver = nameResolver;
        Module = module;
        CompileUnit = compileUnit;
        AddressRanges = addressRanges;
    }

    public override string ToString()
    {
        return FileName;
    }

    public string GetFileName(MemberRef file)
    {
        return NameResolver.GetFileName(file);
    }

    /// <summary>
    /// Builds one file from one unit header. It first walks the debug-info entries so the builder
    /// learns the line-program offset, then optionally reads the unit's file table and line
    /// program, and finally encodes everything through BuildSymbolFile.
    /// </summary>
    internal static DebugSymbolFile Create(SymbolCollection.SymbolCollectionBuilder builder, UnitHeader header, SymbolObserver observer, int fileIndexBase)
    {
        DwarfSymbolBuilder symbolBuilder = new DwarfSymbolBuilder(builder, new CompileUnitInfo(header), (long)header.Offset, observer);
        // Walking drives DwarfSymbolBuilder.GetTagFlags and OnEntry for each entry. This must
        // happen first, because LineTableOffset is filled in only when the compile-unit entry is
        // visited.
        header.Walk(builder.Source.DebugInfoSection.SubReader(true), builder.Source.GetAbbreviationTable(header.AbbrevOffset), symbolBuilder, null);
        LineTableReader.LineTable lineInfo = null;
        bool[] usedFiles = null;
        // A unit without DW_AT_stmt_list keeps NoAddress, and all line and file-table work is
        // skipped, leaving _fileTable null.
        if (symbolBuilder.LineTableOffset != NoAddress)
        {
            LineProgramUnit unit = null;
            // A LineProgramUnit is allocated only when HasOption accepts the combined Read and
            // Compressed option. Without it, LoadLineInfo still reads the file table but
            // ReadLineTable is never called.
            if (builder.HasOption(FileAccess2.Read | FileAccess2.Compressed))
            {
                unit = new LineProgramUnit();
            }
            // A failure while loading the file table is swallowed, and the unit's symbols are
            // built without it.
            try
            {
                symbolBuilder.LoadLineInfo(builder.Source.DebugLine.SubReader(true), builder.Source, header, unit);
            }
            catch
            {
            }
            // The line table is read only if the unit was filled in and reports a supported
            // version; a null unit makes this comparison false.
            if (unit?.HasSupportedVersion == true)
            {
                if (builder.HasOption(FileAccess2.Compressed))
                {
                    // One flag per line-program file entry. ReadLineTable receives the array by
                    // ref, and BuildSymbolFile later passes it to ResolveFileIndices.
                    usedFiles = new bool[unit.Files.EntryCount];
                }
                try
                {
                    // Parse failures are swallowed, so lineInfo stays null and the symbol file is
                    // still produced.
                    lineInfo = LineTableReader.ReadLineTable(unit, builder.Source.DebugLine.SubReader(true), builder.HasOption(FileAccess2.Read), ref usedFiles);
                }
                catch
                {
                }
            }
        }
        return symbolBuilder.BuildSymbolFile(lineInfo, usedFiles, fileIndexBase);
    }

    /// <summary>
    /// Returns null for null or empty input. A path is not relative when it starts with '/' or '\',
    /// or when its second character is ':'. For example "src/a.c" is relative and "C:x" is not.
    /// </summary>
    private static bool? IsRelativePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        return path[0] != '/' && path[0] != '\\' && (path.Length < 2 || path[1] != ':');
    }

    /// <summary>
    /// Joins a compile directory and a path. For example "/build" and "a.c" give "/build/a.c",
    /// "/build" and "/usr/a.c" give "/usr/a.c", and an empty path gives "/build".
    /// </summary>
    internal static string CombinePath(string directory, string path)
    {
        // Without a directory the path is returned as is, even when it is null.
        if (string.IsNullOrEmpty(directory))
        {
            return path;
        }
        bool? isRelative = IsRelativePath(path);
        if (isRelative.HasValue)
        {
            if (isRelative.Value)
            {
                return directory + "/" + path;
            }
            return path;
        }
        // A null or empty path falls back to the directory alone.
        return directory;
    }

    /// <summary>
    /// Positions a new unit reader at the unit's own offset, taken from the stored compile-unit
    /// info.
    /// </summary>
    public UnitHeader.UnitReader CreateReader(ElfContext context)
    {
        return new UnitHeader.UnitReader(context, CompileUnit.BaseOffset);
    }

    /// <summary>
    /// Per-unit facts stored alongside the records. The header constructor puts the address size in
    /// Language and the unit version in MinInstLength, and consumers rely on that:
    /// ToRelativeAddress receives MinInstLength as the version, and pointer types take Language as
    /// their size.
    /// </summary>
    public struct CompileUnitInfo
    {
        public readonly byte Language;
        public readonly ushort MinInstLength;
        public ulong LowAddress;
        public ulong AddrBase;
        public readonly bool IsOptimized;
        public readonly long BaseOffset;
        public ulong LineProgramOffset;

        /// <summary>
        /// Copies the header's address size, version, 64-bit flag and offset. Addresses start at
        /// zero and LineProgramOffset at NoAddress until OnEntry sees the compile-unit attributes.
        /// </summary>
        public CompileUnitInfo(UnitHeader header)
        {
            Language = header.AddressSize;
            MinInstLength = header.Version;
            AddrBase = 0;
            LowAddress = 0;
            IsOptimized = header.Is64Bit;
            BaseOffset = (long)header.Offset;
            LineProgramOffset = NoAddress;
        }

        /// <summary>
        /// Reads the 36-byte form Write produces, in the same field order: flag byte, Language,
        /// MinInstLength, LowAddress, AddrBase, BaseOffset, LineProgramOffset.
        /// </summary>
        private CompileUnitInfo(BinaryReader reader)
        {
            IsOptimized = reader.ReadByte() != 0;
            Language = reader.ReadByte();
            MinInstLength = reader.ReadUInt16();
            LowAddress = reader.ReadUInt64();
            AddrBase = reader.ReadUInt64();
            BaseOffset = reader.ReadInt64();
            LineProgramOffset = reader.ReadUInt64();
        }

        internal static CompileUnitInfo Read(BinaryReader reader)
        {
            return new CompileUnitInfo(reader);
        }

        public void Write(BinaryWriter writer)
        {
            // IsOptimized is stored as one byte, 1 or 0; the reader treats any non-zero byte as
            // true.
            writer.Write((byte)(IsOptimized ? 1 : 0));
            writer.Write(Language);
            writer.Write(MinInstLength);
            writer.Write(LowAddress);
            writer.Write(AddrBase);
            writer.Write(BaseOffset);
            writer.Write(LineProgramOffset);
        }
    }

    /// <summary>
    /// Decoded form of one record. The encoded layout is address at 0, type at 8, flags at 12, file
    /// at 13, line at 17, name index at 21, linkage-name index at 25 and size at 29. With
    /// WideEntries, ChildStart and ChildCount follow at 33 and 37; FrameOffset comes last, at 33 or
    /// 41, when HasOffsets is set.
    /// </summary>
    public struct DebugRecord
    {
        public MemberRef File;
        public int Line;
        public string Name;
        public string LinkageName;
        public uint Size;
        /// <summary>
        /// Holds either a start address or a ranges value, depending on AlternateAddressFlag in
        /// Flags. StartAddress and AlternateAddress expose the two readings.
        /// </summary>
        private ulong _address;
        public byte Flags;
        public int ChildStart;
        public int ChildCount;
        public int FrameOffset;
        public GlobalTypeRef Type;

        public const int AddressOffset = 0;
        public const int TypeOffset = 8;
        public const int FlagsOffset = 12;
        public const int FileOffset = 13;
        public const int RecordSize = 33;

        /// <summary>
        /// Starts a record with an invalid file and NoAddress, so HasAddress stays false until an
        /// address or a ranges value is set.
        /// </summary>
        public static DebugRecord Create(byte flags = 0)
        {
            return new DebugRecord() { File = MemberRef.Invalid, _address = NoAddress, Flags = flags };
        }

        public bool IsFunction
        {
            get
            {
                return HasFlagBit(DocFlags.Function);
            }
        }

        /// <summary>
        /// A function record without the Inlined bit. MergeFrom can copy that bit from a linked
        /// declaration.
        /// </summary>
        public bool IsOutOfLineFunction
        {
            get
            {
                return IsFunction && !HasFlagBit(DocFlags.MethodFlags.Inlined);
            }
        }

        /// <summary>
        /// 65 requires both the Function bit (1) and the 64 bit that OnEntry sets on inlined
        /// subprograms that have no specification.
        /// </summary>
        public bool IsCompleteFunction
        {
            get
            {
                return HasAllFlags(65);
            }
        }

        public bool IsMerged
        {
            get
            {
                return HasFlagBit(DocFlags.Merged);
            }
        }

        /// <summary>
        /// Bits 8, 16 and 32 mean different things for functions and variables, so every variable
        /// test first rules out the Function bit.
        /// </summary>
        public bool IsLocalVariable
        {
            get
            {
                return !IsFunction && HasFlagBit(DocFlags.VariableFlags.Stored);
            }
        }

        public bool IsParameter
        {
            get
            {
                return !IsFunction && HasFlagBit(DocFlags.VariableFlags.Spilled);
            }
        }

        /// <summary>
        /// True for any non-function record without InlinedStorage, including parameters and
        /// records with a direct address.
        /// </summary>
        public bool IsLocalStorage
        {
            get
            {
                return !IsFunction && !HasFlagBit(DocFlags.VariableFlags.InlinedStorage);
            }
        }

        public bool IsInlinedVariable
        {
            get
            {
                return !IsFunction && HasFlagBit(DocFlags.VariableFlags.InlinedStorage);
            }
        }

        /// <summary>
        /// Checks the raw field, so a record that carries only a ranges value still counts as
        /// having an address, even though StartAddress reports NoAddress.
        /// </summary>
        public bool HasAddress
        {
            get
            {
                return _address != NoAddress;
            }
        }

        /// <summary>
        /// Hides the field when it holds a ranges value, so callers never mistake that value for a
        /// code address.
        /// </summary>
        public ulong StartAddress
        {
            get
            {
                if ((Flags & DocFlags.AlternateAddressFlag) != 0)
                {
                    return NoAddress;
                }
                return _address;
            }
        }

        public ulong AlternateAddress
        {
            get
            {
                if ((Flags & DocFlags.AlternateAddressFlag) == 0)
                {
                    return NoAddress;
                }
                return _address;
            }
        }

        /// <summary>
        /// Excludes both the NoAddress sentinel and zero. For example, a record set through
        /// SetRangeAddress reports false here.
        /// </summary>
        public bool HasValidAddress
        {
            get
            {
                return StartAddress != NoAddress && StartAddress != 0ul;
            }
        }

        public bool HasSourceLocation
        {
            get
            {
                return File.IsValid && Line > 0;
            }
        }

        /// <summary>
        /// Prefers the linkage name and falls back to the plain name; it is null when both are
        /// missing.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return LinkageName ?? Name;
            }
        }

        public bool HasFlagBit(int flag)
        {
            return (Flags & flag) != 0;
        }

        /// <summary>
        /// All requested bits must be set, unlike HasFlagBit, which accepts any one of them.
        /// </summary>
        public bool HasAllFlags(int flags)
        {
            return (Flags & flags) == flags;
        }

        /// <summary>
        /// Must agree with what WriteTo emits for the same flags, because both the stride and every
        /// computed field offset depend on it.
        /// </summary>
        public static int GetRecordSize(SymbolFileFlags flags)
        {
            int size = RecordSize;
            if ((flags & SymbolFileFlags.WideEntries) != 0)
            {
                size += 8;
            }
            if ((flags & SymbolFileFlags.HasOffsets) != 0)
            {
                size += 4;
            }
            return size;
        }

        /// <summary>
        /// Returns the byte offset of the field WriteTo writes last, FrameOffset, which exists only
        /// with HasOffsets; otherwise it returns -1. For example WideEntries and HasOffsets give
        /// 41, HasOffsets alone gives 33.
        /// </summary>
        public static int GetChildOffset(SymbolFileFlags flags)
        {
            int offset = RecordSize;
            if ((flags & SymbolFileFlags.WideEntries) != 0)
            {
                offset += 8;
            }
            if ((flags & SymbolFileFlags.HasOffsets) != 0)
            {
                return offset;
            }
            return -1;
        }

        /// <summary>
        /// Emits fields in the fixed order that the offset constants and Read assume. Names become
        /// indices in the shared string table, and the optional tail is written only for the flags
        /// given, so flags must match the ones used by Read.
        /// </summary>
        public void WriteTo(BufferWriter writer, SymbolFileFlags flags, StringTableBuilder strings)
        {
            writer.WriteUInt64(_address);
            BinaryExtensions.WriteRef(ref writer, Type);
            writer.WriteByte(Flags);
            BinaryExtensions.WriteRef(ref writer, File);
            writer.WriteInt32(Line);
            writer.WriteInt32(strings.GetOrAdd(Name));
            writer.WriteInt32(strings.GetOrAdd(LinkageName));
            writer.WriteUInt32(Size);
            if ((flags & SymbolFileFlags.WideEntries) != 0)
            {
                writer.WriteInt32(ChildStart);
                writer.WriteInt32(ChildCount);
            }
            if ((flags & SymbolFileFlags.HasOffsets) != 0)
            {
                writer.WriteInt32(FrameOffset);
            }
        }

        /// <summary>
        /// Inverse of WriteTo. Empty strings from the table come back as null, so DisplayName and
        /// MergeFrom treat them as missing. The flags must be the ones used for encoding, or the
        /// tail fields are misread.
        /// </summary>
        public static DebugRecord Read(BufferReader reader, StringTable strings, SymbolFileFlags flags)
        {
            DebugRecord record = new DebugRecord()
            {
                _address = reader.ReadUInt64(),
                Type = BinaryExtensions.ReadTypeRef(ref reader),
                Flags = reader.ReadByte(),
                File = BinaryExtensions.ReadMemberRef(ref reader),
                Line = reader.ReadInt32(),
                Name = DataExtensions.NullIfEmpty(strings.GetString(reader.ReadInt32())),
                LinkageName = DataExtensions.NullIfEmpty(strings.GetString(reader.ReadInt32())),
                Size = reader.ReadUInt32()
            };
            if ((flags & SymbolFileFlags.WideEntries) != 0)
            {
                record.ChildStart = reader.ReadInt32();
                record.ChildCount = reader.ReadInt32();
            }
            if ((flags & SymbolFileFlags.HasOffsets) != 0)
            {
                record.FrameOffset = reader.ReadInt32();
            }
            return record;
        }

        public override string ToString()
        {
            return Name;
        }

        internal void MergeFrom(DebugRecord other)
        {
            if (!File.IsValid)
            {
                File = other.File;
            }
            if (Line == 0)
            {
                Line = other.Line;
            }
            if (Name == null)
            {
                Name = other.Name;
            }
            if (LinkageName == null)
            {
                LinkageName = other.LinkageName;
            }
            if (other.Type.IsValid && !Type.IsValid)
            {
                Type = other.Type;
            }
            if (other.IsFunction)
            {
                Flags |= (byte)(other.Flags & DocFlags.MethodFlags.Inlined);
            }
        }

        /// <summary>
        /// Stores a direct address and clears AlternateAddressFlag. Whichever of low_pc or ranges
        /// appears last in the attribute list decides the final meaning of the field.
        /// </summary>
        internal void SetStartAddress(ulong address)
        {
            _address = address;
            Flags &= unchecked((byte)~DocFlags.AlternateAddressFlag);
        }

        /// <summary>
        /// Stores a ranges value in the same field and marks it, so StartAddress, GetAddress and
        /// SetAddress all ignore it.
        /// </summary>
        internal void SetRangeAddress(ulong address)
        {
            _address = address;
            Flags |= DocFlags.AlternateAddressFlag;
        }

        /// <summary>
        /// The low three bits are shared by all records. Bits 8, 16 and 32 are reused with
        /// different meanings by MethodFlags and VariableFlags, told apart by the Function bit; bit
        /// 64 is Declared for variables and is also set on some inlined methods.
        /// </summary>
        public static class DocFlags
        {
            public const int Function = 1;
            public const int Merged = 2;
            public const int AlternateAddressFlag = 4;

            public static class MethodFlags
            {
                public const int FrameBaseCfa = 8;
                public const int FrameBaseRegister = 16;
                public const int Inlined = 32;
            }

            public static class VariableFlags
            {
                public const int Stored = 8;
                public const int Spilled = 16;
                public const int InlinedStorage = 32;
                public const int Declared = 64;
            }
        }
    }

    /// <summary>
    /// Visitor that collects one unit's entries. Subprograms and variables become SymbolEntry
    /// objects, either in a flat list or in a tree when the Nested option is on; type entries go
    /// into a TypeTable. Links between definitions and declarations are resolved in
    /// BuildSymbolFile, after the walk has registered every target offset.
    /// </summary>
    private class DwarfSymbolBuilder : UnitHeader.IEntryVisitor
    {
        private bool _unitSeen;
        private string _unitName;
        private string _compDir;
        private readonly ElfContext _context;
        /// <summary>
        /// Non-null only with the Temporary option. It maps a subprogram offset to the method and
        /// to the offsets of inlined calls that reference it.
        /// </summary>
        private Dictionary<long, InlineSite> _inlineSites;
        private readonly TypeTable _typeTable;
        private CompileUnitInfo _unitInfo;
        private readonly bool _includeParameters;
        private readonly bool _hierarchical;
        private readonly bool _includeLexicalBlocks;
        private readonly SymbolCollection.SymbolCollectionBuilder _builder;
        private readonly SymbolObserver _observer;
        public readonly long BaseAddress;
        /// <summary>
        /// Ranges attribute of the compile unit, passed on to the observer after the file is built.
        /// </summary>
        private UnitHeader.RawEntry.Attribute2.NumericAttributeBase _rangesAttribute;
        /// <summary>
        /// File table read from the line program. It stays null when there is no line table or
        /// loading failed, which makes the file map null.
        /// </summary>
        private FileTable2 _fileTable;

        public ulong LineTableOffset
        {
            get
            {
                return _unitInfo.LineProgramOffset;
            }
        }

        /// <summary>
        /// Roots of the symbol trees. In flat mode every method and variable lands here.
        /// </summary>
        private List<SymbolEntry> _topLevel = new List<SymbolEntry>();
        /// <summary>
        /// Link targets by entry offset: only declared methods, but every variable, so
        /// ResolveSpecification can find them.
        /// </summary>
        private Dictionary<long, SymbolEntry> _entriesByOffset = new Dictionary<long, SymbolEntry>();
        /// <summary>
        /// Struct members marked as declarations whose location resolved to 0. Variables whose
        /// specification points at such a member take its type and location from here.
        /// </summary>
        private Dictionary<long, DebugType.FunctionType.Parameter2> _declaredMembers = new Dictionary<long, DebugType.FunctionType.Parameter2>();

        /// <summary>
        /// Reads the options once: Hidden enables parameters, Nested enables trees, Archive enables
        /// lexical blocks and HasOffsets, and Temporary enables inline tracking. Without a shared
        /// type table a private one is used.
        /// </summary>
        public DwarfSymbolBuilder(SymbolCollection.SymbolCollectionBuilder builder, CompileUnitInfo unitInfo, long baseAddress, SymbolObserver observer)
        {
            _includeParameters = builder.HasOption(FileAccess2.Hidden);
            _hierarchical = builder.HasOption(FileAccess2.Nested);
            _includeLexicalBlocks = builder.HasOption(FileAccess2.Archive);
            _builder = builder;
            _observer = observer;
            _context = builder.Source;
            _typeTable = builder.TypeTable ?? new TypeTable();
            BaseAddress = baseAddress;
            _unitInfo = unitInfo;
            if (builder.HasOption(FileAccess2.Temporary))
            {
                _inlineSites = new Dictionary<long, InlineSite>();
            }
        }

        /// <summary>
        /// Tags treated as types; OnEntry creates a type-table item for each, and GetTagFlags
        /// accepts them by default.
        /// </summary>
        private static bool IsTypeTag(DwarfConstants.dwarf_tag tag)
        {
            switch (tag)
            {
                case DwarfConstants.dwarf_tag.DW_TAG_array_type:
                case DwarfConstants.dwarf_tag.DW_TAG_class_type:
                case DwarfConstants.dwarf_tag.DW_TAG_enumeration_type:
                case DwarfConstants.dwarf_tag.DW_TAG_pointer_type:
                case DwarfConstants.dwarf_tag.DW_TAG_reference_type:
                case DwarfConstants.dwarf_tag.DW_TAG_structure_type:
                case DwarfConstants.dwarf_tag.DW_TAG_subroutine_type:
                case DwarfConstants.dwarf_tag.DW_TAG_typedef:
                case DwarfConstants.dwarf_tag.DW_TAG_union_type:
                case DwarfConstants.dwarf_tag.DW_TAG_ptr_to_member_type:
                case DwarfConstants.dwarf_tag.DW_TAG_base_type:
                case DwarfConstants.dwarf_tag.DW_TAG_const_type:
                case DwarfConstants.dwarf_tag.DW_TAG_volatile_type:
                case DwarfConstants.dwarf_tag.DW_TAG_unspecified_type:
                case DwarfConstants.dwarf_tag.DW_TAG_rvalue_reference_type:
                case DwarfConstants.dwarf_tag.DW_TAG_template_alias:
                case DwarfConstants.dwarf_tag.DW_TAG_coarray_type:
                case DwarfConstants.dwarf_tag.DW_TAG_dynamic_type:
                case DwarfConstants.dwarf_tag.DW_TAG_atomic_type:
                case DwarfConstants.dwarf_tag.DW_TAG_immutable_type:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Every tag keeps visitChildren true. The first argument is true for the listed tags and
        /// type tags, and follows the matching option for parameters, lexical blocks and inlined
        /// subroutines.
        /// </summary>
        public UnitHeader.EntryFlags GetTagFlags(DwarfConstants.dwarf_tag tag)
        {
            bool visitChildren = true;
            switch (tag)
            {
                case DwarfConstants.dwarf_tag.DW_TAG_member:
                case DwarfConstants.dwarf_tag.DW_TAG_compile_unit:
                case DwarfConstants.dwarf_tag.DW_TAG_typedef:
                case DwarfConstants.dwarf_tag.DW_TAG_inheritance:
                case DwarfConstants.dwarf_tag.DW_TAG_subrange_type:
                case DwarfConstants.dwarf_tag.DW_TAG_enumerator:
                case DwarfConstants.dwarf_tag.DW_TAG_subprogram:
                case DwarfConstants.dwarf_tag.DW_TAG_variable:
                    return UnitHeader.GetEntryFlags(true, visitChildren);
                case DwarfConstants.dwarf_tag.DW_TAG_formal_parameter:
                    return UnitHeader.GetEntryFlags(_includeParameters, visitChildren);
                case DwarfConstants.dwarf_tag.DW_TAG_lexical_block:
                    return UnitHeader.GetEntryFlags(_includeLexicalBlocks, visitChildren);
                case DwarfConstants.dwarf_tag.DW_TAG_inlined_subroutine:
                    return UnitHeader.GetEntryFlags(_inlineSites != null, visitChildren);
                default:
                    return UnitHeader.GetEntryFlags(IsTypeTag(tag), visitChildren);
            }
        }

        /// <summary>
        /// Handles one entry and returns the node that the entry's children will see as parent.
        /// Methods, structs, unions, classes, arrays, enums and subroutine types become parents; a
        /// lexical block passes its own parent through; everything else returns null.
        /// </summary>
        public UnitHeader.IDebugNode OnEntry(long offset, long parentOffset, UnitHeader.RawEntry entry, UnitHeader.IDebugNode parent)
        {
            UnitHeader.IDebugNode result = null;
            // Only the first compile-unit entry is read; any later one falls through to the other
            // branches.
            if (!_unitSeen && entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_compile_unit)
            {
                foreach (UnitHeader.RawEntry.Attribute2 attribute in entry.Attributes)
                {
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_stmt_list && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase stmtList)
                    {
                        // The line-program offset becomes LineTableOffset, which Create checks
                        // right after the walk.
                        _unitInfo.LineProgramOffset = stmtList.GetNumericValue();
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_name && attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase unitName)
                    {
                        _unitName = unitName.GetString(_context);
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_comp_dir && attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase compDir)
                    {
                        _compDir = compDir.GetString(_context);
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_ranges && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase ranges)
                    {
                        _rangesAttribute = ranges;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_low_pc && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase lowPc)
                    {
                        _unitInfo.LowAddress = lowPc.GetNumericValue();
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_addr_base && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase addrBase)
                    {
                        _unitInfo.AddrBase = addrBase.GetNumericValue();
                    }
                }
                _unitSeen = true;
            }
            else if (IsSubprogramTag(entry.Tag))
            {
                // Subprogram: the record starts as a function with NoAddress, and attributes are
                // applied in list order.
                DebugRecord record = DebugRecord.Create(DebugRecord.DocFlags.Function);
                // Entry offset relative to the unit base; the same value is used as the call-site
                // key for inline tracking and is stored as FrameOffset.
                record.FrameOffset = (int)(offset - BaseAddress);
                ulong highPc = 0ul;
                bool isDeclaration = false;
                long specification = -1L;
                foreach (UnitHeader.RawEntry.Attribute2 attribute in entry.Attributes)
                {
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_name && attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase nameAttr)
                    {
                        record.Name = nameAttr.GetString(_context);
                        continue;
                    }
                    if ((attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_linkage_name || attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_MIPS_linkage_name) && attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase linkageAttr)
                    {
                        record.LinkageName = linkageAttr.GetString(_context);
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_decl_file && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase fileAttr)
                    {
                        record.File = MemberRef.FromSymbol(fileAttr);
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_decl_line && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase lineAttr)
                    {
                        record.Line = (int)lineAttr.GetNumericValue();
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_low_pc && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase lowPcAttr)
                    {
                        record.SetStartAddress(lowPcAttr.GetNumericValue());
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_high_pc && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase highPcAttr)
                    {
                        highPc = highPcAttr.GetNumericValue();
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_declaration)
                    {
                        isDeclaration = true;
                        continue;
                    }
                    if ((attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_specification || attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_abstract_origin) && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase specAttr)
                    {
                        // Specification and abstract origin share one field, so whichever appears
                        // last in the list is the one resolved later.
                        specification = (long)specAttr.GetNumericValue();
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_frame_base && attribute is UnitHeader.RawEntry.Attribute2.BlockAttribute frameBase && frameBase.IsExpression)
                    {
                        // A one-byte expression whose only byte is 156 sets FrameBaseCfa; any
                        // other expression sets FrameBaseRegister.
                        if (frameBase.Data?.Length == 1 && frameBase.Data[0] == 156)
                        {
                            record.Flags |= DebugRecord.DocFlags.MethodFlags.FrameBaseCfa;
                            continue;
                        }
                        record.Flags |= DebugRecord.DocFlags.MethodFlags.FrameBaseRegister;
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_inline && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase inlineAttr)
                    {
                        // Any inline level other than Lowest and High sets the Inlined bit.
                        ImportanceLevel level = (ImportanceLevel)(int)inlineAttr.GetNumericValue();
                        if (level != ImportanceLevel.Lowest && level != ImportanceLevel.High)
                        {
                            record.Flags |= DebugRecord.DocFlags.MethodFlags.Inlined;
                        }
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_ranges && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase rangesAttr)
                    {
                        // A ranges value replaces a low_pc seen earlier and is marked as
                        // alternate.
                        record.SetRangeAddress(rangesAttr.GetNumericValue());
                    }
                }
                // A subprogram with neither low_pc nor ranges is handled as a declaration, which
                // makes it a possible link target.
                if (!record.HasAddress)
                {
                    isDeclaration = true;
                }
                // The 64 bit marks an inlined method that defines itself rather than linking
                // elsewhere; together with Function it makes IsCompleteFunction true.
                if (record.HasFlagBit(DebugRecord.DocFlags.MethodFlags.Inlined) && specification < 0L)
                {
                    record.Flags |= 64;
                }
                SymbolEntry.MethodEntry method = new SymbolEntry.MethodEntry(record, specification, highPc, isDeclaration);
                result = method;
                if (_inlineSites != null)
                {
                    // Binds the method to any site already holding call sites for this offset, so
                    // a later EntryIndex reflects the method's final index.
                    DataExtensions.GetOrInsertNew<long, InlineSite>(_inlineSites, offset).SetMethod(method);
                }
                if (isDeclaration)
                {
                    // Only declarations are registered as link targets for methods.
                    _entriesByOffset[offset] = method;
                }
                method.Attach(parent, _topLevel, _hierarchical);
            }
            else if (IsVariableOrParameterTag(entry.Tag, _includeParameters))
            {
                // Variable or parameter record, which starts with no flags.
                DebugRecord record = DebugRecord.Create(0);
                record.FrameOffset = (int)(offset - BaseAddress);
                ulong highPc = 0ul;
                bool hasAddress = false;
                long specification = -1L;
                bool isDeclaration = false;
                foreach (UnitHeader.RawEntry.Attribute2 attribute in entry.Attributes)
                {
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_name && attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase nameAttr)
                    {
                        record.Name = nameAttr.GetString(_context);
                        continue;
                    }
                    if ((attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_linkage_name || attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_MIPS_linkage_name) && attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase linkageAttr)
                    {
                        record.LinkageName = linkageAttr.GetString(_context);
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_decl_file && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase fileAttr)
                    {
                        record.File = MemberRef.FromSymbol(fileAttr);
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_decl_line && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase lineAttr)
                    {
                        record.Line = (int)lineAttr.GetNumericValue();
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_low_pc && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase lowPcAttr)
                    {
                        record.SetStartAddress(lowPcAttr.GetNumericValue());
                        hasAddress = true;
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_type && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase typeAttr)
                    {
                        record.Type = GlobalTypeRef.FromAddress(typeAttr.GetNumericValue());
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_high_pc && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase highPcAttr)
                    {
                        highPc = highPcAttr.GetNumericValue();
                    }
                    else if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_location)
                    {
                        if (attribute is UnitHeader.RawEntry.Attribute2.BlockAttribute location)
                        {
                            byte[] expression = location.Data;
                            // A block of length 3, 5 or 9 whose first byte is 3 holds a 2-, 4- or
                            // 8-byte address after that byte. For example 3 followed by four bytes
                            // reads a 32-bit address. Any other length clears hasAddress again.
                            if (expression != null && expression.Length >= 3 && expression[0] == 3)
                            {
                                hasAddress = true;
                                if (expression.Length == 3)
                                {
                                    record.SetStartAddress(BitConverter.ToUInt16(expression, 1));
                                }
                                else if (expression.Length == 5)
                                {
                                    record.SetStartAddress(BitConverter.ToUInt32(expression, 1));
                                }
                                else if (expression.Length == 9)
                                {
                                    record.SetStartAddress(BitConverter.ToUInt64(expression, 1));
                                }
                                else
                                {
                                    hasAddress = false;
                                }
                            }
                            // A non-empty expression that gave no address marks the value as
                            // Stored. A low_pc seen earlier also counts as an address here.
                            if (!DataExtensions.IsNullOrEmpty<byte>(expression) && !hasAddress)
                            {
                                record.Flags |= DebugRecord.DocFlags.VariableFlags.Stored;
                            }
                        }
                        else
                        {
                            // A location that is not a block also marks the value as Stored.
                            record.Flags |= DebugRecord.DocFlags.VariableFlags.Stored;
                        }
                    }
                    else if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_declaration)
                    {
                        isDeclaration = true;
                    }
                    else if ((attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_specification || attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_abstract_origin) && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase specAttr)
                    {
                        specification = (long)specAttr.GetNumericValue();
                    }
                }
                if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_formal_parameter)
                {
                    record.Flags |= DebugRecord.DocFlags.VariableFlags.Spilled;
                }
                // Any variable whose parent node is a method gets InlinedStorage, so
                // IsLocalStorage becomes false for it.
                if (parent is SymbolEntry.MethodEntry)
                {
                    record.Flags |= DebugRecord.DocFlags.VariableFlags.InlinedStorage;
                }
                // Size is computed only for named variables with an address. With no high_pc,
                // ToRelativeAddress returns 0.
                if (record.Name != null && hasAddress)
                {
                    record.Size = (uint)ToRelativeAddress(_unitInfo.MinInstLength, record.StartAddress, highPc);
                }
                SymbolEntry.VariableEntry variable = new SymbolEntry.VariableEntry(record, specification, isDeclaration);
                // Every variable is registered, not only declarations, so any variable can serve
                // as a link target.
                _entriesByOffset[offset] = variable;
                // Attach puts the variable under the parent method in tree mode, or in _topLevel
                // otherwise.
                variable.Attach(parent, _topLevel, _hierarchical);
            }
            else if (IsTypeTag(entry.Tag))
            {
                // Type entry: common attributes are gathered first, then the tag picks the item
                // kind stored under this entry's offset.
                string name = null;
                int? byteSize = null;
                GlobalTypeRef target = GlobalTypeRef.Invalid;
                MemberRef file = MemberRef.Invalid;
                int? line = null;
                DwarfConstants.dwarf_encoding encoding = DwarfConstants.dwarf_encoding.Invalid;
                foreach (UnitHeader.RawEntry.Attribute2 attribute in entry.Attributes)
                {
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_name && attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase nameAttr)
                    {
                        name = nameAttr.GetString(_context);
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_byte_size && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase sizeAttr)
                    {
                        byteSize = (int)sizeAttr.GetNumericValue();
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_type && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase typeAttr)
                    {
                        target = GlobalTypeRef.FromAddress(typeAttr.GetNumericValue());
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_decl_file && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase fileAttr)
                    {
                        file = MemberRef.FromSymbol(fileAttr);
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_decl_line && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase lineAttr)
                    {
                        line = (int)lineAttr.GetNumericValue();
                        continue;
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_encoding && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase encodingAttr)
                    {
                        encoding = (DwarfConstants.dwarf_encoding)(int)encodingAttr.GetNumericValue();
                    }
                }
                switch (entry.Tag)
                {
                    case DwarfConstants.dwarf_tag.DW_TAG_typedef:
                        // Typedef, const and volatile entries share one item kind that differs
                        // only by qualifier and points at the target type.
                        _typeTable?.AddType(offset, new DebugType.QualifiedType() { Name = name, TargetOffset = target, Qualifier = DebugType.QualifiedType.TypeQualifier.None });
                        break;
                    case DwarfConstants.dwarf_tag.DW_TAG_const_type:
                        _typeTable?.AddType(offset, new DebugType.QualifiedType() { Name = name, TargetOffset = target, Qualifier = DebugType.QualifiedType.TypeQualifier.Const });
                        break;
                    case DwarfConstants.dwarf_tag.DW_TAG_volatile_type:
                        _typeTable?.AddType(offset, new DebugType.QualifiedType() { Name = name, TargetOffset = target, Qualifier = DebugType.QualifiedType.TypeQualifier.Volatile });
                        break;
                    case DwarfConstants.dwarf_tag.DW_TAG_pointer_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_reference_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_ptr_to_member_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_rvalue_reference_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_template_alias:
                    case DwarfConstants.dwarf_tag.DW_TAG_dynamic_type:
                        // Pointer-like kinds take the unit's address size as their size.
                        _typeTable?.AddType(offset, new DebugType.PointerType() { Name = name, TargetOffset = target, Size = _unitInfo.Language });
                        break;
                    case DwarfConstants.dwarf_tag.DW_TAG_class_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_structure_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_union_type:
                        // Class, structure and union entries store the declaration file in
                        // Identity and the line, or -1, in Convention. The item is returned so
                        // that member entries below it can add to it.
                        result = _typeTable?.AddType(offset, new DebugType.FunctionType() { Name = name, ByteSize = byteSize, Identity = file, Convention = line.GetValueOrDefault(-1) });
                        break;
                    case DwarfConstants.dwarf_tag.DW_TAG_array_type:
                        // Arrays are returned as parent nodes, so subrange children can add
                        // dimensions.
                        result = _typeTable?.AddType(offset, new DebugType.ArrayType() { TargetOffset = target });
                        break;
                    case DwarfConstants.dwarf_tag.DW_TAG_enumeration_type:
                        // Enumerations store the line, or -1, in Alignment, and are returned as
                        // parents for their enumerators.
                        result = _typeTable?.AddType(offset, new DebugType.CompositeType() { Name = name, ByteSize = byteSize, Identity = file, Alignment = line.GetValueOrDefault(-1), TargetOffset = target });
                        break;
                    case DwarfConstants.dwarf_tag.DW_TAG_subroutine_type:
                        result = _typeTable?.AddType(offset, new DebugType.VoidType() { Name = name });
                        break;
                    default:
                        // Remaining type tags, such as base, unspecified or atomic, record name,
                        // size, tag and encoding.
                        _typeTable?.AddType(offset, new DebugType.BaseType() { Name = name, ByteSize = byteSize, Tag = entry.Tag, Encoding = encoding });
                        break;
                }
            }
            else if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_subrange_type)
            {
                // A subrange is used only directly under an array item; elsewhere it is ignored.
                if (parent is DebugType.ArrayType arrayType)
                {
                    DebugType.ArrayType.Dimension dimension = new DebugType.ArrayType.Dimension() { Target = GlobalTypeRef.Invalid };
                    int count = 0;
                    foreach (UnitHeader.RawEntry.Attribute2 attribute in entry.Attributes)
                    {
                        if (attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase numeric)
                        {
                            if (numeric.Name == DwarfConstants.dwarf_attribute.DW_AT_upper_bound)
                            {
                                dimension.UpperBound = (int)numeric.GetNumericValue();
                            }
                            else if (numeric.Name == DwarfConstants.dwarf_attribute.DW_AT_lower_bound)
                            {
                                dimension.LowerBound = (int)numeric.GetNumericValue();
                            }
                            else if (numeric.Name == DwarfConstants.dwarf_attribute.DW_AT_count)
                            {
                                count = (int)numeric.GetNumericValue();
                            }
                            else if (numeric.Name == DwarfConstants.dwarf_attribute.DW_AT_type)
                            {
                                dimension.Target = GlobalTypeRef.FromAddress(numeric.GetNumericValue());
                            }
                        }
                    }
                    // Turns a count into an upper bound when neither bound was given; for example
                    // count 10 gives UpperBound 9.
                    if (count > 0 && dimension.UpperBound == 0 && dimension.LowerBound == 0)
                    {
                        dimension.UpperBound = count - 1;
                    }
                    arrayType.AddDimension(dimension);
                }
            }
            else if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_member || entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_inheritance)
            {
                // Members and base-class entries are used only directly under a class, structure
                // or union item.
                if (parent is DebugType.FunctionType ownerType)
                {
                    // Defaults: invalid file, and -1 for line, bit offset and bit size, meaning
                    // unset.
                    DebugType.FunctionType.Parameter2 member = new DebugType.FunctionType.Parameter2() { Identity = MemberRef.Invalid, PackedValue = -1, LeadingQualifier = -1, TrailingQualifier = -1 };
                    member.Index = 0;
                    bool isDeclaration = false;
                    foreach (UnitHeader.RawEntry.Attribute2 attribute in entry.Attributes)
                    {
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_name && attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase nameAttr)
                        {
                            member.ParamName = nameAttr.GetString(_context);
                            continue;
                        }
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_type && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase typeAttr)
                        {
                            member.Target = GlobalTypeRef.FromAddress(typeAttr.GetNumericValue());
                            continue;
                        }
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_data_member_location)
                        {
                            if (attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase locationValue)
                            {
                                member.Index = (int)locationValue.GetNumericValue();
                            }
                            else if (attribute is UnitHeader.RawEntry.Attribute2.BlockAttribute locationBlock && locationBlock.Data != null && locationBlock.Data.Length > 1 && locationBlock.Data[0] == 35)
                            {
                                // A block starting with byte 35 holds its offset as a ULEB128
                                // value after that byte.
                                int position = 1;
                                member.Index = (int)DecodingHelpers.DwarfStreamReader.ReadULEB128(locationBlock.Data, ref position);
                            }
                            continue;
                        }
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_decl_file && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase fileAttr)
                        {
                            member.Identity = MemberRef.FromSymbol(fileAttr);
                            continue;
                        }
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_decl_line && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase lineAttr)
                        {
                            member.PackedValue = (int)lineAttr.GetNumericValue();
                            continue;
                        }
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_bit_offset && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase bitOffsetAttr)
                        {
                            member.LeadingQualifier = (sbyte)bitOffsetAttr.GetNumericValue();
                            continue;
                        }
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_bit_size && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase bitSizeAttr)
                        {
                            member.TrailingQualifier = (sbyte)bitSizeAttr.GetNumericValue();
                            continue;
                        }
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_data_bit_offset && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase dataBitOffsetAttr)
                        {
                            // For example bit offset 19 gives byte 2 and bit 3, and marks the
                            // member as explicit.
                            int bitOffset = (int)dataBitOffsetAttr.GetNumericValue();
                            member.Index = bitOffset / 8;
                            member.LeadingQualifier = (sbyte)(bitOffset % 8);
                            member.IsExplicit = true;
                            continue;
                        }
                        if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_declaration)
                        {
                            isDeclaration = true;
                        }
                    }
                    if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_inheritance)
                    {
                        member.IsBaseClass = true;
                    }
                    // A declared member at offset 0 is set aside for variables that link to it
                    // instead of being added to its owner.
                    if (isDeclaration && member.Index == 0)
                    {
                        _declaredMembers[offset] = member;
                    }
                    else
                    {
                        ownerType.AddParameter(member);
                    }
                }
            }
            else if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_enumerator)
            {
                // Enumerators are used only under an enumeration item; each adds a name and value,
                // with the value read from const_value.
                if (parent is DebugType.CompositeType enumType)
                {
                    DebugType.CompositeType.Member enumMember = default(DebugType.CompositeType.Member);
                    foreach (UnitHeader.RawEntry.Attribute2 attribute in entry.Attributes)
                    {
                        if (attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase stringAttr)
                        {
                            if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_name)
                            {
                                enumMember.Name = stringAttr.GetString(_context);
                            }
                        }
                        else if (attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase valueAttr && attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_const_value)
                        {
                            enumMember.Offset = valueAttr.GetNumericValue();
                        }
                    }
                    enumType.Members.Add(enumMember);
                }
            }
            else if (IsLexicalBlockTag(entry.Tag))
            {
                // Returning the parent makes the block transparent, so its variables attach to the
                // enclosing method.
                result = parent;
            }
            else if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_inlined_subroutine && _inlineSites != null)
            {
                foreach (UnitHeader.RawEntry.Attribute2 attribute in entry.Attributes)
                {
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_abstract_origin && attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase origin)
                    {
                        // The origin is truncated to int before use as a key, then each inlined
                        // call's offset relative to the unit base is recorded under it.
                        DataExtensions.GetOrInsertNew<long, InlineSite>(_inlineSites, (long)(int)origin.GetNumericValue()).AddCallSite((int)(offset - BaseAddress));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The unit's name joined with its compile directory according to CombinePath; it becomes
        /// FileName.
        /// </summary>
        public string SourcePath
        {
            get
            {
                return CombinePath(_compDir, _unitName);
            }
        }

        /// <summary>
        /// Finishes the unit in order: resolve links, drop discarded entries, number and flatten
        /// records, remap file indices, merge types, build the call-site table, then encode.
        /// </summary>
        public DebugSymbolFile BuildSymbolFile(LineTableReader.LineTable lineInfo, bool[] usedFiles, int fileIndexBase)
        {
            DebugRecord[] records;
            SymbolFileFlags flags = SymbolFileFlags.None;
            int topLevelCount;
            foreach (SymbolEntry entry in _topLevel)
            {
                // Resolution must precede removal and numbering, since resolving is what marks
                // linked declarations as discarded.
                ResolveTree(entry);
            }
            _topLevel.RemoveAll(e => e.IsDiscarded);
            if (_hierarchical)
            {
                foreach (SymbolEntry entry in _topLevel)
                {
                    entry.PruneDiscarded();
                }
                int total = 0;
                // Numbers every tree so each node's children are contiguous, which FillArray's
                // ChildStart and ChildCount depend on.
                topLevelCount = SymbolEntry.AssignIndices(_topLevel, ref total);
                records = new DebugRecord[total];
                foreach (SymbolEntry entry in _topLevel)
                {
                    entry.FillArray(records);
                }
                flags |= SymbolFileFlags.WideEntries;
            }
            else
            {
                // Flat mode: records keep _topLevel order, and index i is both position and method
                // index.
                records = new DebugRecord[_topLevel.Count];
                for (int i = 0; i < _topLevel.Count; i++)
                {
                    _topLevel[i].SetIndex(i);
                    records[i] = _topLevel[i].Record;
                }
                topLevelCount = records.Length;
            }
            // HasOffsets adds FrameOffset to every record, which FindMethodByToken needs.
            if (_includeLexicalBlocks)
            {
                flags |= SymbolFileFlags.HasOffsets;
            }
            // Maps the unit's file numbers into the shared file table; records keep their file
            // values as they are resolved against a null map when no file table was loaded.
            int[] fileMap = _fileTable?.ResolveFileIndices(_builder.fileTable, usedFiles, fileIndexBase);
            for (int i = 0; i < records.Length; i++)
            {
                records[i].File.Resolve(fileMap);
            }
            if (_typeTable != null)
            {
                foreach (DebugType type in DataExtensions.EnsureNotNull<DebugType>(_typeTable.Types))
                {
                    type.RemapIndices(fileMap);
                }
                // Types are resolved and merged here only when the builder had no shared table of
                // its own but does have a merger.
                if (_builder.typeMerger != null && _builder.TypeTable == null)
                {
                    _typeTable.ResolveAll(_builder.typeMerger);
                    _typeTable.RemapAndClear(records);
                }
            }
            LineTable addressRanges = default(LineTable);
            if (_inlineSites != null)
            {
                LineTable.LineTableBuilder rangeBuilder = new LineTable.LineTableBuilder();
                // Sites without call sites are skipped, and sorting by EntryIndex keeps
                // MethodStarts ascending for the binary search in GetSequencePoints. Sites whose
                // method has no index report -1 and are dropped by AddCallSites.
                foreach (KeyValuePair<long, InlineSite> site in _inlineSites.Where(s => s.Value.CallSites != null).OrderBy(s => s.Value.EntryIndex))
                {
                    rangeBuilder.AddCallSites(site.Value.EntryIndex, (int)(site.Key - BaseAddress), site.Value.CallSites);
                }
                addressRanges = rangeBuilder.Build();
            }
            // Encoding happens here, with the final flags, so the stored record size matches the
            // encoded bytes.
            DebugSymbolFile result = new DebugSymbolFile(SourcePath, EncodeRecords(records, flags, out byte[] strings), strings, _builder.fileTable, (IFactoryProvider)_typeTable, lineInfo, flags, topLevelCount, _unitInfo, addressRanges);
            _observer?.OnSymbolFileBuilt(result, _rangesAttribute);
            return result;
        }

        /// <summary>
        /// Depth-first: each entry resolves before its children. A target may already have been
        /// resolved through a link, which the Resolved guard handles.
        /// </summary>
        private void ResolveTree(SymbolEntry entry)
        {
            entry.Resolve(this);
            IEnumerable<SymbolEntry> children = entry.Children;
            if (children != null)
            {
                foreach (SymbolEntry child in children)
                {
                    ResolveTree(child);
                }
            }
        }

        public string CompDirectory
        {
            get
            {
                return _compDir;
            }
        }

        /// <summary>
        /// Loads the unit's file table from its line program. The compile directory and SourcePath
        /// are passed in, so OnEntry must have read the compile unit first.
        /// </summary>
        public void LoadLineInfo(DecodingHelpers.DwarfStreamReader reader, ElfContext context, UnitHeader header, LineProgramUnit unit)
        {
            _fileTable = FileTable2.ReadLineProgram(reader, _unitInfo.LineProgramOffset, CompDirectory, context, header, SourcePath, unit);
        }

        /// <summary>
        /// One collected record together with its link offset, declaration state, children and
        /// final index; _index stays -1 until numbering.
        /// </summary>
        private abstract class SymbolEntry
        {
            public DebugRecord Record;
            protected readonly long referenceOffset;
            private List<SymbolEntry> _children;
            private readonly bool _isDeclaration;
            private bool _isReferenced;
            private int _index = -1;

            protected bool Resolved { get; private set; }

            public bool IsDiscarded { get; protected set; }

            public SymbolEntry(DebugRecord record, long referenceOffset, bool isDeclaration)
            {
                Record = record;
                this.referenceOffset = referenceOffset;
                _isDeclaration = isDeclaration;
            }

            protected virtual void ApplyDetails(DwarfSymbolBuilder builder)
            {
            }

            /// <summary>
            /// Runs the link and details step once. The declaration checks run on every call,
            /// because a target may be reached through a link after its own tree pass.
            /// </summary>
            public void Resolve(DwarfSymbolBuilder builder)
            {
                if (!Resolved)
                {
                    if (referenceOffset >= 0L)
                    {
                        ResolveSpecification(builder);
                    }
                    ApplyDetails(builder);
                    Resolved = true;
                }
                // An unreferenced declaration is kept but marked Merged.
                if (_isDeclaration && !_isReferenced)
                {
                    Record.Flags |= DebugRecord.DocFlags.Merged;
                }
                // A referenced declaration is dropped, unless inline tracking is on and it is a
                // complete inlined function, which stays as the target of call sites.
                if (_isDeclaration && _isReferenced)
                {
                    Record.Flags &= unchecked((byte)~DebugRecord.DocFlags.Merged);
                    if (builder._inlineSites == null || !Record.IsCompleteFunction)
                    {
                        IsDiscarded = true;
                    }
                }
            }

            /// <summary>
            /// Marks the target as referenced, resolves it first so its own links are merged, then
            /// fills missing fields from it.
            /// </summary>
            protected virtual void ResolveSpecification(DwarfSymbolBuilder builder)
            {
                SymbolEntry specification;
                if (builder._entriesByOffset.TryGetValue(referenceOffset, out specification))
                {
                    specification._isReferenced = true;
                    specification.Resolve(builder);
                    Record.MergeFrom(specification.Record);
                }
            }

            public IEnumerable<SymbolEntry> Children
            {
                get
                {
                    return _children;
                }
            }

            public override string ToString()
            {
                return string.Format("{0} [{1}]", Record, _index);
            }

            /// <summary>
            /// In tree mode an entry goes under a parent method; otherwise, or without such a
            /// parent, it becomes a root.
            /// </summary>
            internal void Attach(UnitHeader.IDebugNode parent, List<SymbolEntry> topLevel, bool hierarchical)
            {
                if (hierarchical && parent is SymbolEntry parentEntry)
                {
                    if (parentEntry._children == null)
                    {
                        parentEntry._children = new List<SymbolEntry>();
                    }
                    parentEntry._children.Add(this);
                    return;
                }
                topLevel.Add(this);
            }

            /// <summary>
            /// Gives one level consecutive indices before descending, then numbers each entry's
            /// children in turn, and returns this level's size. For example roots A and B, where A
            /// has a1 and a2 and B has b1, give A0, B1, a1 2, a2 3 and b1 4.
            /// </summary>
            public static int AssignIndices(IEnumerable<SymbolEntry> entries, ref int nextIndex)
            {
                int firstIndex = nextIndex;
                foreach (SymbolEntry entry in entries)
                {
                    entry._index = nextIndex++;
                }
                int count = nextIndex - firstIndex;
                foreach (SymbolEntry entry in entries)
                {
                    if (entry._children != null)
                    {
                        AssignIndices(entry._children, ref nextIndex);
                    }
                }
                return count;
            }

            /// <summary>
            /// Stores the first child's index and the child count into the record before copying
            /// it; this needs AssignIndices to have run.
            /// </summary>
            public void FillArray(DebugRecord[] records)
            {
                if (_children != null && _children.Count > 0)
                {
                    Record.ChildStart = _children[0]._index;
                    Record.ChildCount = _children.Count;
                    foreach (SymbolEntry child in _children)
                    {
                        child.FillArray(records);
                    }
                }
                records[_index] = Record;
            }

            public void SetIndex(int index)
            {
                _index = index;
            }

            /// <summary>
            /// Removes discarded entries at every depth; it must run before AssignIndices so no
            /// index goes to a dropped entry.
            /// </summary>
            public void PruneDiscarded()
            {
                if (_children == null)
                {
                    return;
                }
                _children.RemoveAll(c => c.IsDiscarded);
                foreach (SymbolEntry child in _children)
                {
                    child.PruneDiscarded();
                }
            }

            public class MethodEntry : SymbolEntry, UnitHeader.IDebugNode
            {
                private readonly ulong _highPc;

                public MethodEntry(DebugRecord record, long referenceOffset, ulong highPc, bool isDeclaration) : base(record, referenceOffset, isDeclaration)
                {
                    _highPc = highPc;
                }

                public int MethodIndex
                {
                    get
                    {
                        return _index;
                    }
                }

                /// <summary>
                /// After merging, an inlined method that links to another entry is recorded as a
                /// call site of that target, using its own unit-relative offset.
                /// </summary>
                protected override void ResolveSpecification(DwarfSymbolBuilder builder)
                {
                    base.ResolveSpecification(builder);
                    if (Record.HasFlagBit(DebugRecord.DocFlags.MethodFlags.Inlined) && referenceOffset >= 0L)
                    {
                        Dictionary<long, InlineSite> inlineSites = builder._inlineSites;
                        if (inlineSites == null)
                        {
                            return;
                        }
                        DataExtensions.GetOrInsertNew<long, InlineSite>(inlineSites, referenceOffset).AddCallSite(Record.FrameOffset);
                    }
                }

                /// <summary>
                /// Sizes methods that have a direct start address and a high_pc, and reports the
                /// covered range to the observer; records with only a ranges value get no size
                /// here.
                /// </summary>
                protected override void ApplyDetails(DwarfSymbolBuilder builder)
                {
                    base.ApplyDetails(builder);
                    if (Record.StartAddress != NoAddress && _highPc != 0ul)
                    {
                        Record.Size = (uint)ToRelativeAddress(builder._unitInfo.MinInstLength, Record.StartAddress, _highPc);
                        builder._observer?.AddRange(Record.StartAddress, Record.StartAddress + Record.Size);
                    }
                }
            }

            public class VariableEntry : SymbolEntry
            {
                public VariableEntry(DebugRecord record, long referenceOffset, bool isDeclaration) : base(record, referenceOffset, isDeclaration)
                {
                }

                /// <summary>
                /// A link to a declared struct member takes the member's type, plus its file and
                /// line when this record has no source location; otherwise normal entry linking
                /// applies.
                /// </summary>
                protected override void ResolveSpecification(DwarfSymbolBuilder builder)
                {
                    DebugType.FunctionType.Parameter2 member;
                    if (builder._declaredMembers.TryGetValue(referenceOffset, out member))
                    {
                        Record.Type = member.Target;
                        if (!Record.HasSourceLocation && member.Identity.IsValid && member.PackedValue > 0)
                        {
                            Record.File = member.Identity;
                            Record.Line = member.PackedValue;
                        }
                        return;
                    }
                    base.ResolveSpecification(builder);
                }
            }
        }

        /// <summary>
        /// Call-site collector for one subprogram offset. It may be created by an inlined call
        /// before the subprogram entry is seen.
        /// </summary>
        private class InlineSite
        {
            private SymbolEntry.MethodEntry _method;

            public List<int> CallSites { get; private set; }

            /// <summary>
            /// Reads the method's final index, so it is only meaningful after numbering; without a
            /// bound method it is -1.
            /// </summary>
            public int EntryIndex
            {
                get
                {
                    return _method?.MethodIndex ?? -1;
                }
            }

            internal void SetMethod(SymbolEntry.MethodEntry method)
            {
                _method = method;
            }

            internal void AddCallSite(int offset)
            {
                if (CallSites == null)
                {
                    CallSites = new List<int>();
                }
                CallSites.Add(offset);
            }
        }
    }

    /// <summary>
    /// Per-method call-site data: parallel arrays of method indices and start positions into a
    /// varint byte stream. It is valid only when all three arrays are present.
    /// </summary>
    public struct LineTable
    {
        public readonly int[] MethodStarts;
        public readonly int[] DataStarts;
        public readonly byte[] EncodedData;

        public bool IsValid
        {
            get
            {
                return MethodStarts != null && DataStarts != null && EncodedData != null;
            }
        }

        public LineTable(int[] methodStarts, int[] dataStarts, byte[] encodedData)
        {
            MethodStarts = methodStarts;
            DataStarts = dataStarts;
            EncodedData = encodedData;
        }

        /// <summary>
        /// Each 8-byte index entry holds a method index and a data start. For example a 16-byte
        /// index gives two methods. An empty index or data blob yields the default, invalid table.
        /// </summary>
        internal static LineTable Read(BinaryReader reader)
        {
            byte[] index = reader.ReadBytes(reader.ReadInt32());
            byte[] data = reader.ReadBytes(reader.ReadInt32());
            if (index.Length == 0 || data.Length == 0)
            {
                return default(LineTable);
            }
            int[] methodStarts = new int[index.Length / 8];
            int[] dataStarts = new int[index.Length / 8];
            for (int i = 0; i < methodStarts.Length; i++)
            {
                methodStarts[i] = BitConverter.ToInt32(index, i * 8);
                dataStarts[i] = BitConverter.ToInt32(index, i * 8 + 4);
            }
            return new LineTable(methodStarts, dataStarts, data);
        }

        /// <summary>
        /// Returns only the index pairs; Serialize writes EncodedData separately. An invalid table
        /// gives an empty array.
        /// </summary>
        public byte[] Encode()
        {
            if (!IsValid)
            {
                return new byte[0];
            }
            byte[] index = new byte[MethodStarts.Length * 8];
            for (int i = 0; i < MethodStarts.Length; i++)
            {
                BitConverter.GetBytes(MethodStarts[i]).CopyTo(index, i * 8);
                BitConverter.GetBytes(DataStarts[i]).CopyTo(index, i * 8 + 4);
            }
            return index;
        }

        public override string ToString()
        {
            if (!IsValid)
            {
                return "(empty)";
            }
            // Reports the total of both int arrays at 4 bytes per entry plus the data length.
            return string.Format("({0} bytes)", MethodStarts.Length * 4 + DataStarts.Length * 4 + EncodedData.Length);
        }

        /// <summary>
        /// Binary search requires MethodStarts sorted ascending. A method's data runs up to the
        /// next entry's start, or to the end of the data for the last one. A missing method or
        /// invalid table gives an empty array.
        /// </summary>
        public IEnumerable<DebugRange> GetSequencePoints(DebugSymbolFile file, int methodIndex)
        {
            if (IsValid)
            {
                int position = Array.BinarySearch(MethodStarts, methodIndex);
                if (position >= 0 && position < MethodStarts.Length)
                {
                    if (position < MethodStarts.Length - 1)
                    {
                        return EnumerateRanges(file, DataStarts[position], DataStarts[position + 1]);
                    }
                    return EnumerateRanges(file, DataStarts[position], EncodedData.Length);
                }
            }
            return new DebugRange[0];
        }

        /// <summary>
        /// The first varint is the method's own offset; each later varint is a delta added to a
        /// running call-site offset. For example 100, 20, 30 yield ranges (100, 120) and (100,
        /// 150).
        /// </summary>
        private IEnumerable<DebugRange> EnumerateRanges(DebugSymbolFile file, int start, int end)
        {
            BinaryBlockReader reader = new BinaryBlockReader(EncodedData, start, -1);
            int methodOffset = reader.ReadVarint32();
            int callSite = methodOffset;
            while (reader.position < end)
            {
                callSite += reader.ReadVarint32();
                yield return new DebugRange(file, methodOffset, callSite);
            }
        }

        internal class LineTableBuilder
        {
            public void AddCallSites(int methodIndex, int offset, List<int> callSites)
            {
                if (callSites == null)
                {
                    return;
                }
                if (methodIndex < 0)
                {
                    return;
                }
                // For example offset 100 with call sites 120 and 150 writes 100, 20 and 30, and
                // records the stream position before those bytes as the data start.
                int dataStart = (int)_stream.Position;
                int previous = offset;
                IoExtensions.WriteVarInt(_stream, offset);
                foreach (int callSite in callSites)
                {
                    IoExtensions.WriteVarInt(_stream, callSite - previous);
                    previous = callSite;
                }
                _methodStarts.Add(methodIndex);
                _dataStarts.Add(dataStart);
            }

            /// <summary>
            /// With no methods added it returns the default, invalid table, so Serialize writes
            /// empty blobs.
            /// </summary>
            public LineTable Build()
            {
                if (_methodStarts.Count != 0)
                {
                    return new LineTable(_methodStarts.ToArray(), _dataStarts.ToArray(), _stream.ToArray());
                }
                return default(LineTable);
            }

            private List<int> _methodStarts = new List<int>();
            private List<int> _dataStarts = new List<int>();
            private MemoryStream _stream = new MemoryStream();

            /// <summary>
            /// Pair of offset and value that formats both in hexadecimal for display.
            /// </summary>
            private struct OffsetPair
            {
                public readonly int Offset;
                public readonly int Value;

                public OffsetPair(int offset, int value)
                {
                    Offset = offset;
                    Value = value;
                }

                public override string ToString()
                {
                    return string.Format("[0x{0:x}] => 0x{1:x}", Offset, Value);
                }
            }
        }
    }

    /// <summary>
    /// Collects the raw variable entries of a unit, plus parameters when enabled. It returns null,
    /// so no entry becomes a parent, and asks to descend only into lexical blocks.
    /// </summary>
    internal class VariableCollector : UnitHeader.IEntryVisitor
    {
        private bool _includeParameters;
        private List<UnitHeader.RawEntry> _variables = new List<UnitHeader.RawEntry>();

        public VariableCollector(bool includeParameters)
        {
            _includeParameters = includeParameters;
        }

        public UnitHeader.EntryFlags GetTagFlags(DwarfConstants.dwarf_tag tag)
        {
            return UnitHeader.GetEntryFlags(true, IsLexicalBlockTag(tag));
        }

        public UnitHeader.IDebugNode OnEntry(long offset, long parentOffset, UnitHeader.RawEntry entry, UnitHeader.IDebugNode parent)
        {
            if (IsVariableOrParameterTag(entry.Tag, _includeParameters))
            {
                _variables.Add(entry);
            }
            return null;
        }

        internal IEnumerable<UnitHeader.RawEntry> Variables
        {
            get
            {
                return _variables;
            }
        }
    }

    /// <summary>
    /// Finds the inlined call covering an address. On overlap the latest start wins, so the
    /// innermost call is kept; equal starts keep the entry visited last.
    /// </summary>
    internal class InlineFinder : UnitHeader.IEntryVisitor
    {
        private ulong _address;
        private readonly ushort _version;
        private ulong _bestStart;

        public UnitHeader.RawEntry Found { get; private set; }

        public InlineFinder(ulong address, ushort version)
        {
            _address = address;
            _version = version;
        }

        public UnitHeader.EntryFlags GetTagFlags(DwarfConstants.dwarf_tag tag)
        {
            // Descends only into lexical blocks and inlined subroutines, where nested inlined
            // calls can appear.
            return UnitHeader.GetEntryFlags(true, IsLexicalBlockTag(tag) || tag == DwarfConstants.dwarf_tag.DW_TAG_inlined_subroutine);
        }

        public UnitHeader.IDebugNode OnEntry(long offset, long parentOffset, UnitHeader.RawEntry entry, UnitHeader.IDebugNode parent)
        {
            if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_inlined_subroutine)
            {
                ulong lowPc = NoAddress;
                ulong highPc = NoAddress;
                foreach (UnitHeader.RawEntry.Attribute2.NumericAttributeBase attribute in DataExtensions.EnsureNotNull<UnitHeader.RawEntry.Attribute2>(entry.Attributes).OfType<UnitHeader.RawEntry.Attribute2.NumericAttributeBase>())
                {
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_low_pc)
                    {
                        lowPc = attribute.GetNumericValue();
                    }
                    if (attribute.Name == DwarfConstants.dwarf_attribute.DW_AT_high_pc)
                    {
                        highPc = attribute.GetNumericValue();
                    }
                }
                if (lowPc != NoAddress && highPc != NoAddress)
                {
                    // The end is computed with the unit version. For example version 4 with low
                    // 0x2000 and high 0x30 gives the range 0x2000 to 0x2030, so address 0x2010
                    // matches.
                    ulong end = lowPc + ToRelativeAddress(_version, lowPc, highPc);
                    if (_address >= lowPc && _address < end && lowPc >= _bestStart)
                    {
                        Found = entry;
                        _bestStart = lowPc;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Record layout options: WideEntries adds ChildStart and ChildCount (8 bytes), HasOffsets adds
    /// FrameOffset (4 bytes).
    /// </summary>
    [Flags]
    public enum SymbolFileFlags : int
    {
        None = 0,
        WideEntries = 1,
        HasOffsets = 2,
    }
}
