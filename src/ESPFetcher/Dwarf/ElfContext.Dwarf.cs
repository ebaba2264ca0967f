using System;
using System.Collections.Generic;
using System.IO;

/// <summary>The DWARF side of ElfContext: the debug sections, their readers, unit headers and abbreviation tables.</summary>
public partial class ElfContext
{
    readonly Dictionary<ulong, AbbreviationTable> abbreviationTables = new Dictionary<ulong, AbbreviationTable>();
    readonly Dictionary<string, DwarfSection> dwarfSections = new Dictionary<string, DwarfSection>();
    UnitHeader[] units;

    public DwarfSection DebugInfoSection => GetDwarfSection(".debug_info");
    public DwarfSection DebugStrSection => GetDwarfSection(".debug_str");
    public DwarfSection DebugLineStrSection => GetDwarfSection(".debug_line_str");
    public DwarfSection DebugAbbrevSection => GetDwarfSection(".debug_abbrev");
    public DwarfSection DebugLine => GetDwarfSection(".debug_line");

    /// <summary>Returns a DWARF section by name (an empty one if the file does not have it)</summary>
    public DwarfSection GetDwarfSection(string name)
    {
        // The lock ensures concurrent callers share one DwarfSection per name.
        lock (dwarfSections)
        {
            if (!dwarfSections.TryGetValue(name, out DwarfSection result))
                dwarfSections[name] = result = new DwarfSection(this, name, FindSection(name));
            return result;
        }
    }

    /// <summary>The headers of all units in .debug_info</summary>
    public UnitHeader[] GetUnits()
    {
        // Units are read on the first call and cached. A file without .debug_info gets an empty
        // array.
        if (units == null)
        {
            if (FindSection(".debug_info") == null)
                return units = new UnitHeader[0];
            units = UnitHeader.ReadAllHeaders(DebugInfoSection.SubReader(true), NeedSwap);
        }
        return units;
    }

    /// <summary>The abbreviation table at the given offset of .debug_abbrev (parsed once)</summary>
    public AbbreviationTable GetAbbreviationTable(ulong offset)
    {
        lock (abbreviationTables)
        {
            if (!abbreviationTables.TryGetValue(offset, out AbbreviationTable table))
                abbreviationTables[offset] = table = AbbreviationTable.Parse(DebugAbbrevSection.SubReader(true), offset);
            return table;
        }
    }

    /// <summary>A DWARF section of the file; hands out independent readers over its contents</summary>
    public class DwarfSection
    {
        readonly ElfContext context;
        public readonly string Name;
        public readonly DecodingHelpers.Section Section;

        public DwarfSection(ElfContext context, string name, DecodingHelpers.Section section)
        {
            this.context = context;
            Name = name;
            Section = section;
        }

        public bool Exists => Section != null;

        /// <summary>A new reader positioned at the start of the section. A missing section throws if mustExist is set, otherwise reads as empty.</summary>
        public DecodingHelpers.DwarfStreamReader SubReader(bool mustExist)
        {
            if (Section == null && mustExist)
                throw new InvalidDataException(context.FilePath + " has no " + Name + " section");
            // Each call gives a reader with its own position. The bytes come from ResolveData's
            // cache, so all readers of a section share one array.
            byte[] data = Section == null ? new byte[0] : context.ResolveData(Section, false);
            return new DecodingHelpers.DwarfStreamReader(data, context.NeedSwap, Name);
        }

        public override string ToString() => Name;
    }
}
