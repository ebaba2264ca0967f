using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// An open ELF file for reading: sections, their contents, symbols and relocations.
/// (The DWARF readers built on it are added with the debug information code.)
/// </summary>
public partial class ElfContext : IDisposable
{
    const uint SHT_SYMTAB = 2;
    const uint SHT_DYNSYM = 11;
    const int STT_SECTION = 3;
    const int STT_FILE = 4;

    readonly DecodingHelpers reader;
    public readonly string FilePath;
    public readonly DecodingHelpers.ElfReaderOptions Options;
    public readonly List<DecodingHelpers.Section> Sections = new List<DecodingHelpers.Section>();
    readonly Dictionary<int, byte[]> sectionData = new Dictionary<int, byte[]>();

    /// <summary>False if the file could not be read as an ELF file (only when the constructor was asked not to throw)</summary>
    public bool IsValid => reader != null;
    public IRegisterBank Header => reader?.FileHeader;
    public bool NeedSwap => reader?.IsBigEndian ?? false;
    public bool Is64Bit => reader?.Is64Bit ?? false;

    public ElfContext(string path, DecodingHelpers.ElfReaderOptions options, SectionEntry[] sectionOverrides, bool ignoreInvalidFiles)
    {
        FilePath = path;
        Options = options ?? DecodingHelpers.ElfReaderOptions.Default;
        try
        {
            reader = new DecodingHelpers(path, Options, sectionOverrides);
            // Reading the section table inside the try means a malformed table hits the catch
            // below.
            reader.ReadSectionInfos();
        }
        catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException)
        {
            // reader is still null if the DecodingHelpers constructor itself threw.
            reader?.Dispose();
            reader = null;
            if (!ignoreInvalidFiles)
                throw;
            // The context stays usable with IsValid false and no sections.
            return;
        }

        List<DecodingHelpers.SectionInfo> infos = reader.ReadSectionInfos();
        for (int i = 0; i < infos.Count; i++)
            Sections.Add(new DecodingHelpers.Section(i, infos[i].Name, infos[i].Header));
    }

    public DecodingHelpers.Section FindSection(string name, bool throwIfMissing = false)
    {
        // If several sections share a name, the first one wins.
        DecodingHelpers.Section result = Sections.FirstOrDefault(s => s.Name == name);
        if (result == null && throwIfMissing)
            throw new Exception($"{FilePath} has no {name} section");
        return result;
    }

    /// <summary>Returns the contents of a section. SHT_NOBITS sections (.bss) give an empty array, or zeroes when fillUninitialized is set.</summary>
    public byte[] ResolveData(DecodingHelpers.Section section, bool fillUninitialized)
    {
        // SHT_NOBITS sections have no bytes in the file, so nothing is read or cached for them.
        if (!section.Header.HasData)
            return fillUninitialized ? new byte[section.Header.Size] : new byte[0];
        lock (sectionData)
        {
            // Contents are cached by section index, so every caller gets the same array instance.
            if (!sectionData.TryGetValue(section.Index, out byte[] data))
                sectionData[section.Index] = data = reader.ReadBytes((long)section.Header.Offset, (int)section.Header.Size);
            return data;
        }
    }

    /// <summary>Decodes the relocations of a SHT_REL or SHT_RELA section</summary>
    public List<MemberReference> ReadRelocations(DecodingHelpers.Section relocationSection)
    {
        return new DecodingHelpers.RecordTable(Is64Bit, relocationSection.Header.Type, ResolveData(relocationSection, false), NeedSwap).Decode().ToList();
    }

    /// <summary>
    /// Reads the symbol table (.symtab, or .dynsym if there is none). Section symbols get the names of their sections
    /// when the scope asks for them (NameSectionSymbols). Returns an empty array if the file has no symbols, unless mustExist is set.
    /// </summary>
    public ProcedureInfo[] LoadSymbols(ScopeFlags scope, bool mustExist)
    {
        // .symtab is preferred; .dynsym is used only when there is no .symtab.
        DecodingHelpers.Section symtab = Sections.FirstOrDefault(s => s.Header.Type == SHT_SYMTAB) ?? Sections.FirstOrDefault(s => s.Header.Type == SHT_DYNSYM);
        // Link is the index of the symbol table's string table. An out-of-range index is treated
        // as no symbol table.
        if (symtab == null || symtab.Header.Link >= Sections.Count)
        {
            if (mustExist)
                throw new Exception(FilePath + " has no symbol table");
            return new ProcedureInfo[0];
        }

        List<ProcedureInfo> symbols = DecodeSymbolTable(ResolveData(symtab, false), ResolveData(Sections[(int)symtab.Header.Link], false), Header, scope);
        if (scope.NameSectionSymbols)
        {
            for (int i = 0; i < symbols.Count; i++)
            {
                ProcedureInfo symbol = symbols[i];
                // Section symbols usually have no name; they take their section's name only when
                // the index refers to a real section (not 0 or out of range).
                if (symbol.Kind == (ElementKind)STT_SECTION && symbol.Name == null && symbol.SectionIndex > 0 && symbol.SectionIndex < Sections.Count)
                {
                    symbol.Name = Sections[symbol.SectionIndex].Name;
                    symbols[i] = symbol;
                }
            }
        }
        return symbols.ToArray();
    }

    /// <summary>The named symbols defined in this file (no section, file, mapping or undefined symbols)</summary>
    public ProcedureInfo[] GetProcedures()
    {
        // Section and file symbols are dropped here because their names are null.
        return LoadSymbols(ScopeFlags.Default.WithoutUndefined(), false).Where(s => s.Name != null).ToArray();
    }

    /// <summary>
    /// Decodes a symbol table. The scope selects the symbols:
    /// IncludeSectionAndFileSymbols, IncludeUndefined, SkipMappingSymbols (no ARM/AArch64 mapping symbols: $a, $t, $d, $x).
    /// The null symbol (#0) is always skipped. ProcedureInfo.SectionIndex holds the section index.
    /// </summary>
    public static List<ProcedureInfo> DecodeSymbolTable(byte[] symbolTable, byte[] stringTable, IRegisterBank header, ScopeFlags scope)
    {
        List<ProcedureInfo> result = new List<ProcedureInfo>();
        if (symbolTable == null)
            return result;

        // Running selects the Symbol64 layout, otherwise Symbol32. Overflow wraps the reader so
        // that fields are byte-swapped.
        Type symbolType = header.Running ? typeof(Symbol64) : typeof(Symbol32);
        IBlobReader symbolReader = SerializerFactory.CreateSerializer(symbolType) ?? new StructSerializer(symbolType);
        if (header.Overflow)
            symbolReader = new ByteSwappingBlobReader(symbolReader, symbolType);

        int entrySize = symbolReader.RecordSize;
        // Starts at 1 to skip the null symbol, and reads only whole entries. Example: entry size
        // 16 and 50 bytes read indices 1 and 2; the last 2 bytes are ignored.
        for (int index = 1; (index + 1) * entrySize <= symbolTable.Length; index++)
        {
            IRegisters symbol = (IRegisters)symbolReader.Read(symbolTable, index * entrySize);
            // The low 4 bits of st_info are the symbol type and the high 4 bits are the binding.
            int kind = symbol.Info & 0x0f;
            if (!scope.IncludeSectionAndFileSymbols && (kind == STT_SECTION || kind == STT_FILE))
                continue;
            // Section index 0 (SHN_UNDEF) marks an undefined symbol.
            if (!scope.IncludeUndefined && symbol.SectionIndex == 0)
                continue;

            // A name offset of 0 means no name, so the string table is not read.
            string name = symbol.Name == 0 ? null : DecodingHelpers.ReadString(stringTable, (int)symbol.Name);
            if (scope.SkipMappingSymbols && IsMappingSymbol(name))
                continue;

            result.Add(new ProcedureInfo
            {
                Name = name,
                Index = index,
                Address = symbol.Value,
                Length = symbol.Size,
                Kind = (ElementKind)kind,
                Binding = (ErrorCode)(symbol.Info >> 4),
                SectionIndex = symbol.SectionIndex,
            });
        }
        return result;
    }

    static bool IsMappingSymbol(string name)
    {
        if (name == null || name.Length < 2 || name[0] != '$')
            return false;
        // Matches "$a", "$t", "$d" and "$x" alone or followed by '.', so "$d.1" is skipped but
        // "$data" is kept.
        return "atdx".IndexOf(name[1]) >= 0 && (name.Length == 2 || name[2] == '.');
    }

    public void Dispose()
    {
        reader?.Dispose();
    }
}
