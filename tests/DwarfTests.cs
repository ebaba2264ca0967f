using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;
using ZalmeZa.ELFParser.DwarfConstants;

// The ELF files and their source are in tests/data/dwarf (build.sh rebuilds them): sample.c for ARM Cortex-M (DWARF 4 and 5)
// and aarch64 (DWARF 5). The expected values were read off `readelf --debug-dump=info`, `--debug-dump=decodedline`,
// `--debug-dump=loc`/`=Ranges`/`=frames` and `readelf -S -s` for the same files.
public class DwarfTests
{
	static string Data(string name, [CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source), "data", "dwarf", name);

	static ElfContext Open(string name) => new ElfContext(Data(name), null, null, false);

	// Visits every entry of a unit and records its offset, tag and name
	class EntryList : UnitHeader.IEntryVisitor
	{
		readonly ElfContext context;
		public readonly List<(long Offset, dwarf_tag Tag, string Name)> Entries = new List<(long, dwarf_tag, string)>();

		public EntryList(ElfContext context) => this.context = context;

		public UnitHeader.EntryFlags GetTagFlags(dwarf_tag tag) => UnitHeader.GetEntryFlags(true, true);

		public UnitHeader.IDebugNode OnEntry(long offset, long topLevelOffset, UnitHeader.RawEntry entry, UnitHeader.IDebugNode parent)
		{
			var name = entry.Attributes.OfType<UnitHeader.RawEntry.Attribute2.StringAttributeBase>().FirstOrDefault(a => a.Name == dwarf_attribute.DW_AT_name);
			Entries.Add((offset, entry.Tag, name?.GetString(context)));
			return null;
		}
	}

	[Theory]
	[InlineData("arm-dwarf4.elf", 4, 4, 0xb, 0x1f8, 0x8000UL, 0x18c, 0x803aUL, 0x1ba, 0x1de)]
	[InlineData("a64-dwarf5.elf", 5, 8, 0xc, 0x226, 0x400120UL, 0x1a8, 0x400180UL, 0x1dc, 0x20c)]
	public void ReadsUnitsAbbreviationsAndEntries(string file, int version, int addressSize, long firstEntry, int sumPoints, ulong sumPointsPc, int pick, ulong inlinedPc, long inlinedOffset, long bump)
	{
		using (var context = Open(file))
		{
			var units = UnitHeader.ReadAllHeaders(context.DebugInfoSection.SubReader(true), context.NeedSwap);
			var unit = Assert.Single(units);
			Assert.Equal((version, addressSize, 0UL, (ulong)firstEntry), (unit.Version, (int)unit.AddressSize, unit.AbbrevOffset, unit.FirstEntryOffset));

			var abbreviations = AbbreviationTable.Parse(context.DebugAbbrevSection.SubReader(true), unit.AbbrevOffset);
			var walker = new EntryList(context);
			unit.Walk(context.DebugInfoSection.SubReader(true), abbreviations, walker);
			Assert.Equal(59, walker.Entries.Count);
			Assert.Equal((firstEntry, dwarf_tag.DW_TAG_compile_unit, "sample.c"), walker.Entries[0]);
			Assert.True(abbreviations.GetAbbrev(context.DebugInfoSection.SubReader(true).tha()[firstEntry]).HasChildren);
			Assert.Equal(new[] { "main", "pick", "bump", "sum_points", "scale" }, walker.Entries.Where(e => e.Tag == dwarf_tag.DW_TAG_subprogram).Select(e => e.Name));
			Assert.Contains(((long)sumPoints, dwarf_tag.DW_TAG_subprogram, "sum_points"), walker.Entries);

			var reader = new UnitHeader.UnitReader(context, 0);
			var function = reader.ReadEntryAfter(sumPoints);
			Assert.Equal((dwarf_tag.DW_TAG_subprogram, "sum_points", sumPointsPc, 0x9c), (function.Tag, function.GetString(dwarf_attribute.DW_AT_name, context), function.GetNumericValue(dwarf_attribute.DW_AT_low_pc), (int)function.GetBlock(dwarf_attribute.DW_AT_frame_base).Single()));
			Assert.Equal(new[] { "total", "i", "w" }, function.GetChildren(false).Select(c => c.GetString(dwarf_attribute.DW_AT_name, context)));
			Assert.Equal(new[] { "p", "count", "total", "i", "w" }, function.GetChildren(true).Select(c => c.GetString(dwarf_attribute.DW_AT_name, context)));

			var inlined = reader.ReadEntryAfter(pick).GetEntryAt(inlinedPc);
			Assert.Equal((dwarf_tag.DW_TAG_inlined_subroutine, inlinedOffset, (ulong)bump), (inlined.Tag, inlined.Offset, inlined.GetNumericValue(dwarf_attribute.DW_AT_abstract_origin)));
			Assert.Null(reader.ReadEntryAfter(pick).GetEntryAt(inlinedPc + 0x40));
		}
	}
}
