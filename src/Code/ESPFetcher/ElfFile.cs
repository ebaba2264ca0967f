using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// Holds a whole ELF file in memory as separate parts (file header, program header table, section
/// data, section header table) and rebuilds the layout on Save. Loading only succeeds when every
/// byte of the file belongs to a known part or is a zero-filled gap, so Save can rewrite the file
/// without losing content.
/// </summary>
public class ElfFile
{
    FileHeaderSection fileHeader;
    public IRegisterBank Header { get { return fileHeader.ElfHeader; } }
    public readonly ProgramHeaderTable ProgramHeaders;
    public int SymtabIndex { get { return symbolTable?.Index ?? 0; } }
    List<DataSection> sections = new List<DataSection>();
    string filePath;
    readonly DataSection symbolTable;
    readonly DataSection stringTable;
    Dictionary<int, SymbolPatch> symbolPatches = new Dictionary<int, SymbolPatch>();
    List<IRegisters> pendingSymbols = new List<IRegisters>();
    List<byte> pendingStrings = new List<byte>();


    /// <summary>
    /// Counts relocation entries per symbol index, looking only at relocation sections whose target
    /// is allocated and has file data.
    /// </summary>
    public Dictionary<int, int> CountRelocationsPerSymbol() 
    {
        // Each REL or RELA section is keyed by its Info value, which is matched against target
        // section indices below.
        Dictionary<int, DataSection> relocationSections = (from section in AllSections where section.Source.Type == DecodingHelpers.SHT_REL ||
                                    section.Source.Type == DecodingHelpers.SHT_RELA select section).ToOverridingDictionary(s => (int)s.Source.Info,
                                    null);
        Dictionary<int, int> countPerSymbol = new Dictionary<int, int>();
        foreach (DataSection target in AllSections) 
        {
            if (!target.Source.HasFileData || !target.Source.IsAllocated) 
            {
                continue;
            }
            if (relocationSections.TryGetValue(target.Index, out DataSection relocationSection)) 
            {
                MemberReference[] relocations = DecodeRelocations(relocationSection.Data, relocationSection.Source.Type);
                for (int i = 0; i < relocations.Length; i++) 
                {
                    // When the symbol is absent, TryGetValue leaves count at 0, so the first hit
                    // stores 1.
                    countPerSymbol.TryGetValue((int)relocations[i].SymbolIndex, out int count);
                    countPerSymbol[(int)relocations[i].SymbolIndex] = count + 1;
                }
            }
        }
        return countPerSymbol;
    }
    /// <summary>
    /// Rewrites every relocation whose symbol has a pending patch and returns the number of
    /// relocations rewritten, not the number of symbols.
    /// </summary>
    public int ApplySymbolPatches(ILineSink sink) 
    {
        Dictionary<int, DataSection> relocationSections = (from section in AllSections where section.Source.Type == DecodingHelpers.SHT_REL ||
                                    section.Source.Type == DecodingHelpers.SHT_RELA select section).ToOverridingDictionary(s => (int)s.Source.Info,
                                    null);
        int patchedCount = 0;
        using (PatchFormats.RelocationWriter writer = new PatchFormats.RelocationWriter(sink)) 
        {
            foreach (DataSection target in AllSections) 
            {
                if (!target.Source.HasFileData || !target.Source.IsAllocated) 
                {
                    continue;
                }
                if (relocationSections.TryGetValue(target.Index, out DataSection relocationSection)) 
                {
                    MemberReference[] relocations = DecodeRelocations(relocationSection.Data, relocationSection.Source.Type);
                    for (int i = 0; i < relocations.Length; i++) 
                    {
                        if (symbolPatches.TryGetValue((int)relocations[i].SymbolIndex, out SymbolPatch patch)) 
                        {
                            writer.PatchRelocation(relocations[i].Address, relocations[i].Type, patch.Symbol.Address, patch.NewValue,
                                target.Data, (int)(relocations[i].Address - target.Source.Address));
                            patchedCount++;
                        }
                    }
                }
            }
        }
        return patchedCount;
    }
    public ElfFile(string path, DecodingHelpers.ElfReaderOptions options = null) 
    {
        filePath = path;
        List<LayoutEntry> layout = new List<LayoutEntry>();
        using (DecodingHelpers reader = new DecodingHelpers(path, options, (SectionEntry[])null)) 
        {
            IRegisterBank header = reader.FileHeader;
            fileHeader = new FileHeaderSection { FileOffset = 0, ElfHeader = header };
            layout.Add(new LayoutEntry(fileHeader, header.Mode));
            List<DecodingHelpers.SectionInfo> sectionInfos = reader.ReadSectionInfos();
            for (int index = 0; index < sectionInfos.Count; index++) 
            {
                DecodingHelpers.SectionInfo info = sectionInfos[index];
                // Sections without file data get an empty array, so their layout size is zero.
                byte[] data = (info.Header.HasFileData ? reader.ReadSectionData(info.Header) : new byte[0]);
                DataSection section = new DataSection {
                    FileOffset = (long)info.Header.Offset, Data = data, Name = info.Name,
                    Source = info.Header, Index = index
                };
                sections.Add(section);
                layout.Add(new LayoutEntry(section, data.Length));
                // A later section with the same name replaces an earlier match.
                if (info.Name == ".symtab") 
                {
                    symbolTable = section;
                }
                else if (info.Name == ".strtab") 
                {
                    stringTable = section;
                }
            }
            ProgramHeaders = new ProgramHeaderTable(reader, header);
            // This sets Owner and Version on sections that lie inside a segment.
            // BuildSegmentGroups and Save depend on both values.
            ProgramHeaders.AttachSectionsToSegments(sections.ToArray());
            // The program header table occupies Period * Duty bytes.
            layout.Add(new LayoutEntry(ProgramHeaders, (int)(header.Period * header.Duty)));
            layout.Add(new LayoutEntry(new SectionHeaderTable { FileOffset = (long)header.Reload },
                (int)(header.Interrupt * header.Deadtime)));
            // Sorting by file offset lets the sweep below find holes. List.Sort is not stable, so
            // entries with equal offsets come out in no fixed order.
            layout.Sort((a, b) => a.Part.FileOffset.CompareTo(b.Part.FileOffset));
            long expectedOffset = 0;
            foreach (LayoutEntry entry in layout) 
            {
                // Zero-size entries, such as sections without file data, neither advance
                // expectedOffset nor take part in the hole check.
                if (entry.Size != 0) 
                {
                    // A hole between parts must hold only zero bytes. Save fills holes with zero
                    // padding, so any other content would be silently lost.
                    if (entry.Part.FileOffset != expectedOffset) 
                    {
                        foreach (byte value in reader.ReadBytes(expectedOffset,
                            (int)(entry.Part.FileOffset - expectedOffset))) 
                        {
                            if (value != 0) 
                            {
                                throw new Exception(string.Format(
                                "Area 0x{0:x} - 0x{1:x} inside the ELF file is not" +
                                " occupied by any known entity. The file cannot be edited.",
                                expectedOffset, entry.Part.FileOffset
                            ));
                            }
                        }
                    }
                    expectedOffset = entry.Part.FileOffset + entry.Size;
                }
            }
            // Bytes after the last known part are rejected for the same reason as holes.
            if (reader.FileLength != expectedOffset) 
            {
                throw new Exception(string.Format(
                    "Unaccounted data at the end of the ELF file (0x{0:x} - 0x{1:x}). " +
                    "The file cannot be edited.", expectedOffset, reader.FileLength));
            }
        }
    }
    public void PatchSymbol(ProcedureInfo symbol, ulong newValue, ulong? newSize = null) 
    {
        // Patches are keyed by symbol index, so a second patch for the same symbol replaces the
        // first. Nothing changes until Save.
        symbolPatches[symbol.Index] = new SymbolPatch { Symbol = symbol, NewValue = newValue, NewSize = newSize };
    }
    public int AddSymbol(string name, ulong value, int sectionIndex, ElementKind kind, int size = 0, ErrorCode binding = ErrorCode.None) 
    {
        if (symbolTable == null) 
        {
            throw new Exception("Missing symbol table in the ELF file");
        }
        IRegisters symbol;
        if (!Header.Running) 
        {
            symbol = new Symbol32();
        }
        else 
        {
            symbol = new Symbol64();
        }
        // The name offset points into pending strings, which only become valid once Save appends
        // them to the string table.
        symbol.Name = AddString(name);
        symbol.Value = (uint)value;
        symbol.Size = (uint)size;
        // The binding goes in the high 4 bits and the kind in the low 4 bits. For example, binding
        // 1 and kind 2 give 0x12.
        symbol.Info = (byte)(((int)binding << 4) | (int)kind);
        symbol.SectionIndex = (ushort)sectionIndex;
        pendingSymbols.Add(symbol);
        // The returned index is the existing entry count plus the position in the pending list.
        // For example, 320 bytes with EntrySize 16 means the first pending symbol gets index 20.
        return pendingSymbols.Count - 1 + symbolTable.Data.Length /
            (int)(symbolTable.Source.EntrySize);
    }
    /// <summary>
    /// The mask only works for power-of-two alignments, and 0 means no alignment. Because + binds
    /// tighter than &amp;, AlignUp(0x13, 8) = 0x18.
    /// </summary>
    static ulong AlignUp(ulong value, ulong alignment) 
    {
        if (alignment == 0) 
        {
            return value;
        }
        return value + alignment - 1 & ~(alignment - 1);
    }
    /// <summary>
    /// Sections are sorted by Version, with sections that have none sorting last as 0xFFFFFFFF,
    /// then by size. Neighbours are grouped when their Version gap equals their address gap and
    /// lies between zero and the section alignment.
    /// </summary>
    List<SegmentGroup> BuildSegmentGroups() 
    {
        List<DataSection> sortedSections = new List<DataSection>(sections);
        sortedSections.Sort((a, b) => {
            if (a.Version.GetValueOrDefault(0xFFFFFFFF) !=
                 b.Version.GetValueOrDefault(0xFFFFFFFF)) 
            {
                return a.Version.GetValueOrDefault(0xFFFFFFFF).CompareTo(
                    b.Version.GetValueOrDefault(0xFFFFFFFF));
            } return a.Source.Size.CompareTo(b.Source.Size);
        });
        List<SegmentGroup> groups = new List<SegmentGroup>();
        SegmentGroup currentGroup = null;
        DataSection previous = null;
        foreach (DataSection section in sortedSections) 
        {
            // This is the SHT_NULL entry at offset 0. It is left out of every group and keeps
            // FileOffset 0.
            if (section.Source.Type == 0 && section.Source.Offset == 0) 
            {
                continue;
            }
            bool sameGroup = false;
            if (previous != null && currentGroup != null) 
            {
                // A section without a Version only joins a group of other sections without one.
                if (!section.Version.HasValue) 
                {
                    sameGroup = !previous.Version.HasValue;
                }
                else 
                {
                    sameGroup = true;
                    // For example, a previous Version of 0x8000 with size 0x100 and a section
                    // Version of 0x8110 give a loadGap of 0x10. The addresses must then differ by
                    // exactly 0x10 as well.
                    long loadGap = (long)(section.Version.Value - (previous.Version.GetValueOrDefault(
                        0xFFFFFFFF) + previous.Source.Size));
                    long addressGap = (long)(section.Source.Address - (previous.Source.Address + previous.Source.Size));
                    if (loadGap != addressGap) 
                    {
                        sameGroup = false;
                    }
                    else 
                    {
                        if (loadGap < 0 || (ulong)loadGap > section.Source.AddressAlignment) 
                        {
                            sameGroup = false;
                        }
                    }
                }
            }
            if (!sameGroup) 
            {
                if (currentGroup != null) 
                {
                    groups.Add(currentGroup);
                }
                currentGroup = new SegmentGroup {
                    HasFixedAddress = section.Version.HasValue,
                    SegmentTemplate = section.Owner?.Clone()
                };
            }
            currentGroup.Sections.Add(section);
            previous = section;
        }
        groups.Add(currentGroup);
        return groups;
    }
    public MemberReference[] DecodeRelocations(byte[] data, uint type)
    {
        return new DecodingHelpers.RecordTable(Header.Running, type, data, Header.Overflow).Decode();
    }
    public void Save(string targetPath = null) 
    {
        // Pending symbols are appended first. Their string offsets were computed against the
        // current string table length, so the string table must not grow by any other path between
        // AddString and Save.
        if (pendingSymbols.Count > 0) 
        {
            byte[] symbolBytes = DecodingHelpers.SerializeRecords<IRegisters>(pendingSymbols.ToArray());
            // Every serialized record must match the existing entry size. AddSymbol's index
            // arithmetic depends on this.
            if (symbolBytes.Length / pendingSymbols.Count != (int)symbolTable.Source.EntrySize) 
            {
                throw new Exception("Symbol table entry size mismatch");
            }
            int oldSize = symbolTable.Data.Length;
            Array.Resize(ref symbolTable.Data, oldSize + symbolBytes.Length);
            symbolBytes.CopyTo(symbolTable.Data, oldSize);
            pendingSymbols.Clear();
        }
        if (symbolPatches.Count > 0) 
        {
            foreach (KeyValuePair<int, SymbolPatch> patch in symbolPatches) 
            {
                // The value field sits 8 bytes into an entry when Running is set and 4 bytes
                // otherwise. For example, symbol 5 with EntrySize 16 gives offset 84.
                int offset = patch.Key * (int)symbolTable.Source.EntrySize + (fileHeader.ElfHeader.Running ? 8 : 4);
                ulong oldValue;
                byte[] newBytes;
                if (fileHeader.ElfHeader.Running) 
                {
                    oldValue = BitConverter.ToUInt64(symbolTable.Data, offset);
                    newBytes = BitConverter.GetBytes(patch.Value.NewValue);
                }
                else 
                {
                    oldValue = BitConverter.ToUInt32(symbolTable.Data, offset);
                    newBytes = BitConverter.GetBytes((uint)patch.Value.NewValue);
                }
                // The stored value must still equal the address the patch was built from,
                // otherwise the patch is refused.
                if (oldValue != patch.Value.Symbol.Address) 
                {
                    throw new Exception("Unexpected old symbol address for " +
                        patch.Value.Symbol.Name);
                }
                newBytes.CopyTo(symbolTable.Data, offset);
                if (patch.Value.NewSize.HasValue) 
                {
                    // The size field sits 16 bytes into an entry when Running is set and 8 bytes
                    // otherwise.
                    offset = patch.Key * (int)symbolTable.Source.EntrySize +
                        (fileHeader.ElfHeader.Running ? 16 : 8);
                    if (fileHeader.ElfHeader.Running) 
                    {
                        BitConverter.GetBytes(
                            patch.Value.NewSize.Value).CopyTo(symbolTable.Data, offset);
                    }
                    else 
                    {
                        BitConverter.GetBytes(
                            (uint)patch.Value.NewSize.Value).CopyTo(symbolTable.Data, offset);
                    }
                }
            }
        }
        if (pendingStrings.Count > 0) 
        {
            int oldSize = stringTable.Data.Length;
            Array.Resize(ref stringTable.Data, oldSize + pendingStrings.Count);
            pendingStrings.CopyTo(stringTable.Data, oldSize);
            pendingStrings.Clear();
        }
        fileHeader.FileOffset = 0;
        List<SegmentGroup> groups = BuildSegmentGroups();
        // Only fixed-address groups get a program header, and the existing segment array is
        // replaced entirely.
        int segmentCount = groups.Count(g => g.HasFixedAddress);
        ProgramHeaders.Segments = new IBitFields[segmentCount];
        int headerSize = Marshal.SizeOf(Header.Running
            ? typeof(ProgramHeader64)
            : typeof(ProgramHeader32));
        int segmentIndex = 0;
        // The program header table goes directly after the file header, at offset Mode. The
        // constructor used the same value as the file header's layout size.
        ulong position = fileHeader.ElfHeader.Mode;
        ProgramHeaders.FileOffset = (long)position;
        position += (ulong)(headerSize * ProgramHeaders.Segments.Length);
        // Compare, Duty and Period are the fields the constructor reads to find the table again.
        fileHeader.ElfHeader.Compare = (uint)ProgramHeaders.FileOffset;
        fileHeader.ElfHeader.Duty = (ushort)ProgramHeaders.Segments.Length;
        fileHeader.ElfHeader.Period = (ushort)headerSize;
        foreach (SegmentGroup group in groups) 
        {
            if (group.HasFixedAddress) 
            {
                IBitFields owner = null;
                foreach (DataSection section in group.Sections) 
                {
                    if (section.Owner != null) 
                    {
                        owner = section.Owner;
                        break;
                    }
                }
                if (owner != null) 
                {
                    // The original segment object is reused, so its other fields carry over.
                    // Offset, addresses and sizes are overwritten below.
                    ProgramHeaders.Segments[segmentIndex] = owner;
                }
                else 
                {
                    if (!Header.Running) 
                    {
                        ProgramHeaders.Segments[segmentIndex] = new ProgramHeader32();
                    }
                    else 
                    {
                        ProgramHeaders.Segments[segmentIndex] = new ProgramHeader64();
                    }
                    // Type 1 is the value AttachSectionsToSegments matches when it assigns
                    // sections to segments.
                    ProgramHeaders.Segments[segmentIndex].Alignment = 16;
                    ProgramHeaders.Segments[segmentIndex].Flags = 7;
                    ProgramHeaders.Segments[segmentIndex].Type = 1;
                }
                // Moves position forward so that it equals the first section's address modulo the
                // segment alignment. For example, position 0x74, address 0x8000 and alignment
                // 0x1000 give (0x7F8C % 0x1000) = 0xF8C, so position becomes 0x1000. The unsigned
                // wrap when position exceeds the address still gives the right remainder for
                // power-of-two alignments.
                position += (group.Sections[0].Source.Address - position) % Math.Max(ProgramHeaders.Segments[segmentIndex].Alignment, 1);
            }
            DataSection lastSection = null;
            foreach (DataSection section in group.Sections) 
            {
                if (group.HasFixedAddress) 
                {
                    if (lastSection != null) 
                    {
                        // Inside a fixed-address group, file offsets keep the same distance as the
                        // addresses, measured from the last section that has file data.
                        ulong delta = section.Source.Address - lastSection.Source.Address;
                        long expected = lastSection.FileOffset + (long)delta;
                        if (expected < (long)position) 
                        {
                            throw new Exception("Cannot place the " + section.Name +
                                " section in " + filePath + ". Relative offset would be negative.");
                        }
                        ulong gap = (ulong)expected - position;
                        // A gap is rejected only when it exceeds both twice the section alignment
                        // and 1 MiB.
                        if (gap > section.Source.AddressAlignment * 2 && gap > 1048576) 
                        {
                            throw new Exception(string.Format("Cannot place the {0} " +
                                "section in {1}. Section gap ({2}) exceeds section alignment",
                                section.Name, filePath, gap));
                        }
                        position += gap;
                    }
                }
                else if (section.Source.HasFileData) 
                {
                    // Sections outside fixed-address groups are aligned to their own alignment,
                    // and only when they have file data.
                    position = AlignUp(position, section.Source.AddressAlignment);
                }
                section.FileOffset = (long)position;
                position += (ulong)section.Data.Length;
                // lastSection tracks only sections with file data. FileSize therefore ends at the
                // last data-bearing section, while MemorySize covers every section in the group.
                if (section.Source.HasFileData) 
                {
                    lastSection = section;
                }
            }
            if (group.HasFixedAddress) 
            {
                ProgramHeaders.Segments[segmentIndex].Offset = (uint)group.Sections[0].FileOffset;
                ProgramHeaders.Segments[segmentIndex].VirtualAddress = (uint)group.Sections[0].Source.Address;
                ProgramHeaders.Segments[segmentIndex].PhysicalAddress = (uint)group.Sections[0].Version.GetValueOrDefault();
                if (lastSection == null) 
                {
                    ProgramHeaders.Segments[segmentIndex].FileSize = 0;
                }
                else 
                {
                    // For example, a first section at offset 0x1000 and a last data section at
                    // 0x1400 with 0x80 bytes give a FileSize of 0x480.
                    ProgramHeaders.Segments[segmentIndex].FileSize = (uint)(lastSection.FileOffset + lastSection.Data.Length -
                        group.Sections[0].FileOffset);
                }
                ProgramHeaders.Segments[segmentIndex].MemorySize = (uint)(group.Sections[group.Sections.Count - 1].Source.Address +
                    group.Sections[group.Sections.Count - 1].Source.Size - group.Sections[0].Source.Address);
                segmentIndex++;
            }
        }
        // The section header table follows all section data, aligned up to 4 bytes.
        position = AlignUp(position, 4);
        for (int i = 0; i < sections.Count; i++) 
        {
            // Sizes are refreshed only for sections with file data, so other sections keep their
            // declared memory size.
            sections[i].Source.Offset = (uint)sections[i].FileOffset;
            if (sections[i].Source.HasFileData) 
            {
                sections[i].Source.Size = (uint)sections[i].Data.Length;
            }
        }
        SectionHeaderTable headerTable = new SectionHeaderTable {
            FileOffset = (long)position,
            Headers = (from section in sections select section.Source).ToArray()
        };
        fileHeader.ElfHeader.Reload = (uint)headerTable.FileOffset;
        fileHeader.ElfHeader.Interrupt = (ushort)sections.Count;
        List<BaseSection> parts = new List<BaseSection>() { fileHeader, ProgramHeaders, headerTable };
        foreach (DataSection section in sections) 
        {
            parts.Add(section);
        }
        // Parts are written in offset order. An overlap throws and a gap is filled with zeros.
        parts.Sort((a, b) => a.FileOffset.CompareTo(b.FileOffset));
        // FileMode.Create truncates the target. The target defaults to the loaded path, which
        // works because all content is already in memory.
        using (FileStream stream = new FileStream(targetPath ?? filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read)) 
        {
            foreach (BaseSection part in parts) 
            {
                byte[] content = part.GetContent();
                // Empty parts are skipped so their offsets cannot trigger the overlap check.
                if (content.Length == 0) 
                {
                    continue;
                }
                if (part.FileOffset < stream.Position) 
                {
                    throw new Exception("Overlapping section detected: " +
                        part.ToString());
                }
                if (part.FileOffset > stream.Position) 
                {
                    byte[] padding = new byte[part.FileOffset - stream.Position];
                    stream.Write(padding, 0, padding.Length);
                }
                stream.Write(content, 0, content.Length);
            }
        }
    }
    byte[] EncodeRelocations32(MemberReference[] relocations) 
    {
        byte[] a = new byte[relocations.Length * 8];
        for (int i = 0; i < relocations.Length; i++) 
        {
            BitConverter.GetBytes(relocations[i].Address).CopyTo(a, i * 8);
            // The symbol index goes above the low byte, which holds the type. For example, symbol
            // 3 with type 2 gives 0x302.
            BitConverter.GetBytes((uint)((relocations[i].SymbolIndex << 8) |
                (relocations[i].Type & 0xff))).CopyTo(a, i * 8 + 4);
        }
        return a;
    }
    byte[] EncodeRelocations64(MemberReference[] relocations) 
    {
        byte[] a = new byte[relocations.Length * 16];
        for (int i = 0; i < relocations.Length; i++) 
        {
            BitConverter.GetBytes(relocations[i].Address).CopyTo(a, i * 16);
            // The symbol index fills the upper 32 bits and the type the lower 32 bits.
            BitConverter.GetBytes(
                ((ulong)(uint)relocations[i].SymbolIndex << 32) | (uint)relocations[i].Type).CopyTo(a, i * 16 + 8);
        }
        return a;
    }
    public byte[] SaveRelocations(MemberReference[] relocations, uint type) 
    {
        // Only entries without addends can be encoded.
        if (type != DecodingHelpers.SHT_REL) 
        {
            throw new NotImplementedException(
                "Saving of relocations with addends is not supported");
        }
        if (Header.Running) 
        {
            return EncodeRelocations64(relocations);
        }
        return EncodeRelocations32(relocations);
    }
    public DataSection FindSectionByAddress(ulong address) 
    {
        foreach (DataSection section in sections) 
        {
            if (section.Source.IsAllocated == false) 
            {
                continue;
            }
            if (section.ContainsAddress(address)) 
            {
                return section;
            }
        }
        return null;
    }
    uint AddSectionName(string name) 
    {
        // Enable selects the section holding section names. Unlike AddString, this table grows
        // immediately. The extra byte stays zero from Array.Resize and terminates the name.
        DataSection nameTable = sections[(int)fileHeader.ElfHeader.Enable];
        if (nameTable.Source.Type != 3) 
        {
            throw new Exception(
                "Cannot modify ELF file: invalid string table");
        }
        int oldSize = nameTable.Data.Length;
        byte[] nameBytes = Encoding.UTF8.GetBytes(name);
        Array.Resize(ref nameTable.Data, oldSize + nameBytes.Length + 1);
        nameBytes.CopyTo(nameTable.Data, oldSize);
        return (uint)oldSize;
    }
    uint AddString(string text) 
    {
        // This also throws when the string table is missing.
        if (stringTable?.Source?.Type != 3)
        {
            throw new Exception("Cannot modify ELF file: no string table");
        }
        int pendingOffset = pendingStrings.Count;
        pendingStrings.AddRange(Encoding.UTF8.GetBytes(text));
        pendingStrings.Add(0);
        // The offset is valid only after Save appends the pending bytes.
        return (uint)(stringTable.Data.Length + pendingOffset);
    }
    public void SetSectionName(DataSection section, string name) 
    {
        section.Source.Name = AddSectionName(name);
    }
    public DataSection AddSection(string name, byte[] data, ulong address, ulong? version, SectionTemplate template) 
    {
        IBitfieldRecord header;
        if (!Header.Running) 
        {
            header = new SectionHeader32();
        }
        else 
        {
            header = new SectionHeader64();
        }
        header.Name = AddSectionName(name);
        header.Type = (uint)template.Type;
        header.Flags = (uint)template.Flags;
        header.EntrySize = 0;
        header.Address = (uint)address;
        // Alignment defaults to 4 when the template gives none.
        header.AddressAlignment = template.Alignment != 0 ? (uint)template.Alignment : 4u;
        header.Size = (ulong)(data?.Length ?? 0);
        // FileOffset stays 0 until Save lays the section out. Index equals its position in the
        // section list.
        DataSection section = new DataSection { Name = name, Data = data, Version = version, Index = sections.Count, Source = header };
        sections.Add(section);
        return section;
    }
    public List<ProcedureInfo> GetSymbols()
    {
        return GetSymbols(ScopeFlags.Default);
    }
    public List<ProcedureInfo> GetSymbols(ScopeFlags flags) 
    {
        byte[] symbolData = symbolTable.Data;
        byte[] stringData = sections.FirstOrDefault(s => s.Name == ".strtab")?.Data;
        return ElfContext.DecodeSymbolTable(symbolData, stringData, fileHeader.ElfHeader, flags);
    }
    public System.Collections.Generic.IEnumerable<DataSection> AllSections => sections;
    public abstract class BaseSection 
    {
        public long FileOffset;
        public abstract byte[] GetContent();
        public override string ToString() 
        {
            return string.Format("{0} @ 0x{1:x8}", GetType().Name, FileOffset);
        }
    }
    public class DataSection : BaseSection, ITarget 
    {
        IBitfieldRecord source;
        public string Name;
        ulong? version;
        public byte[] Data;
        IBitFields owner;
        public int Index;
        public IBitfieldRecord Source { get => source; set => source = value; }
        public ulong? Version { get => version; set => version = value; }
        public IBitFields Owner { get => owner; set => owner = value; }
        public ulong EndAddress => Source.Address + Source.Size;
        /// <summary>
        /// This is null whenever Version is null.
        /// </summary>
        public ulong? FinalAddress => Version + Source.Size;
        public bool IsExecutable => (Source.Flags & 4) != 0;
        public bool IsDebugSection 
        {
            get 
            {
                if (Name == ".gdb_index") 
                {
                    return true;
                }
                string[] prefixes = { ".debug", ".gnu.linkonce.wi.",
                    ".line", ".stab", ".zdebug" };
                foreach (string prefix in prefixes) 
                {
                    if (Name.StartsWith(prefix)) 
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        public override string ToString() 
        {
            return string.Format(
                "{0} [{1:x4}]: 0x{2:x8} - 0x{3:x8} in ELF file",
                Name, Source.Type, FileOffset, FileOffset + Data?.Length ?? 0);
        }
        public override byte[] GetContent()
        {
            return Data;
        }
        public bool ContainsAddress(ulong address) 
        {
            // The range is half-open, so a zero-size section contains no address.
            return address >= Source.Address && address < EndAddress;
        }
    }
    public class SectionHeaderTable : BaseSection 
    {
        public IBitfieldRecord[] Headers;
        public override byte[] GetContent()
        {
            return DecodingHelpers.SerializeRecords<IBitfieldRecord>(Headers);
        }
    }
    public class FileHeaderSection : BaseSection 
    {
        public IRegisterBank ElfHeader;
        public override byte[] GetContent()
        {
            return StructSerializer.SerializeStruct(ElfHeader);
        }
    }
    public class ProgramHeaderTable : BaseSection 
    {
        public IBitFields[] Segments;
        internal ProgramHeaderTable(DecodingHelpers reader, IRegisterBank header) 
        {
            FileOffset = (long)header.Compare;
            byte[] data = reader.ReadBytes(
                (long)header.Compare, (int)(header.Duty * header.Period));
            Segments = new IBitFields[header.Duty];
            IBlobReader serializer = reader.CreateRecordReader(typeof(IBitFields));
            for (int i = 0; i < Segments.Length; i++) 
            {
                IBitFields segment = (IBitFields)
                    serializer.Read(data, i * header.Period);
                Segments[i] = segment;
            }
        }
        internal void AttachSectionsToSegments(IEnumerable<ITarget> targets) 
        {
            for (int i = 0; i < Segments.Length; i++) 
            {
                IBitFields segment = Segments[i];
                foreach (ITarget target in targets) 
                {
                    // A section is attached only when it fits entirely within the segment's
                    // file-size range. When several segments match, the last one wins.
                    if (segment.Type == 1 && target.Source.IsAllocated && target.Source.Address >= segment.VirtualAddress &&
                        target.Source.Address + target.Source.Size <= segment.VirtualAddress + segment.FileSize) 
                    {
                        target.Owner = segment?.Clone();
                        // For example, VirtualAddress 0x08000000, PhysicalAddress 0x00100000 and a
                        // section at 0x08000200 give 0x00100200.
                        target.Version = target.Source.Address - segment.VirtualAddress + segment.PhysicalAddress;
                    }
                }
            }
        }
        public override byte[] GetContent() 
        {
            return DecodingHelpers.SerializeRecords<IBitFields>(Segments);
        }
    }
    class LayoutEntry 
    {
        public readonly BaseSection Part;
        public readonly int Size;
        public LayoutEntry(BaseSection part, int size) 
        {
            Part = part; Size = size;
        }
        public override string ToString() 
        {
            return Part.ToString();
        }
    }
    class SegmentGroup 
    {
        public IBitFields SegmentTemplate;
        public List<DataSection> Sections = new List<DataSection>();
        public bool HasFixedAddress;
    }
    public struct SectionTemplate 
    {
        public IndexLevel Type;
        public TextStyles Flags;
        public int Alignment;
        public static SectionTemplate TextTemplate = new SectionTemplate {
            Type = IndexLevel.One,
            Flags = TextStyles.Bold | TextStyles.Italic
        };
        public static SectionTemplate RodataTemplate = new SectionTemplate {
            Type = IndexLevel.Eight,
            Flags = TextStyles.Bold | TextStyles.Italic
        };
        public static SectionTemplate BssTemplate = new SectionTemplate {
            Type = IndexLevel.Nine,
            Alignment = 8
        };
    }
    struct SymbolPatch 
    {
        public ProcedureInfo Symbol;
        public ulong NewValue;
        public ulong? NewSize;
    }
}
class StructSerializer : IBlobReader 
{
    Type structType;
    readonly int structSize;
    public StructSerializer(Type type) 
    {
        structType = type;
        structSize = Marshal.SizeOf(type);
    }
    public object Read(byte[] data, int offset) 
    {
        return ReadStruct(data, structType, offset);
    }
    /// <summary>
    /// Copies Marshal.SizeOf(type) bytes starting at offset, so data must hold at least that many
    /// bytes from offset onward.
    /// </summary>
    private static object ReadStruct(byte[] data, Type type, int offset) 
    {
        IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(type));
        Marshal.Copy(data, offset, buffer, Marshal.SizeOf(type));
        object result = Marshal.PtrToStructure(buffer, type);
        Marshal.FreeHGlobal(buffer);
        return result;
    }
    public static byte[] SerializeStruct(object value) 
    {
        IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(value));
        Marshal.StructureToPtr(value, buffer, false);
        byte[] data = new byte[Marshal.SizeOf(value)];
        Marshal.Copy(buffer, data, 0, data.Length);
        Marshal.FreeHGlobal(buffer);
        return data;
    }
    public int RecordSize => structSize;
}
internal static class SerializerFactory 
{
    /// <summary>
    /// Hand-written readers exist for these two types only. Any other type returns null.
    /// </summary>
    public static IBlobReader CreateSerializer(Type type) 
    {
        if (type == typeof(SectionHeader32)) 
        {
            return new SectionHeader32Serializer();
        }
        if (type == typeof(Symbol32)) 
        {
            return new Symbol32Serializer();
        }
        return null;
    }
    class SectionHeader32Serializer : IBlobReader 
    {
        public object Read(byte[] data, int offset) 
        {
            // This uses a fixed 40-byte layout of ten 4-byte fields.
            return new SectionHeader32 {
                Name = BitConverter.ToUInt32(data, offset),
                Type = BitConverter.ToUInt32(data, offset + 4),
                Flags = BitConverter.ToUInt32(data, offset + 8),
                Address = BitConverter.ToUInt32(data, offset + 12),
                Offset = BitConverter.ToUInt32(data, offset + 16),
                Size = BitConverter.ToUInt32(data, offset + 20),
                Link = BitConverter.ToUInt32(data, offset + 24),
                Info = BitConverter.ToUInt32(data, offset + 28),
                AddressAlignment = BitConverter.ToUInt32(data, offset + 32),
                EntrySize = BitConverter.ToUInt32(data, offset + 36),
            };
        }
        public int RecordSize => 40;
    }
    class Symbol32Serializer : IBlobReader 
    {
        public object Read(byte[] data, int offset) 
        {
            // This uses a 16-byte layout in which Info and Other are single bytes at offsets 12
            // and 13.
            return new Symbol32 {
                Name = BitConverter.ToUInt32(data, offset),
                Value = BitConverter.ToUInt32(data, offset + 4),
                Size = BitConverter.ToUInt32(data, offset + 8),
                Info = data[offset + 12],
                Other = data[offset + 13],
                SectionIndex = BitConverter.ToUInt16(data, offset + 14)
            };
        }
        public int RecordSize => 16;
    }
}
