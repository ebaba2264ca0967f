/*
 * Checks the DWARF reader against small ELF files whose contents are known: unit headers,
 * abbreviations, entry trees, line tables, location and range lists, symbol files with types,
 * symbol collections, index caches and their relocation, size reports, the stream reader, and
 * expression and call-frame evaluation. Most tests open an ElfContext through Open and build one
 * layer on another. BuildSymbols makes a SymbolCollection, BuildIndex joins it with the ELF
 * procedures and .debug_frame FDEs into a DwarfIndexCache, and BuildSizeReport groups that index
 * by allocated section. A few tests use hand-built byte arrays instead, to reach big-endian,
 * 64-bit and sparse-code cases.
 */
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
	/// <summary>
	/// CallerFilePath is filled in when compiling, so the data folder is found next to this source
	/// file whatever the working directory is.
	/// </summary>
	static string Data(string name, [CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source), "data", "dwarf", name);

	static ElfContext Open(string name) => new ElfContext(Data(name), null, null, false);

	// Visits every entry of a unit and records its offset, tag and name
	class EntryList : UnitHeader.IEntryVisitor
	{
		readonly ElfContext context;
		public readonly List<(long Offset, dwarf_tag Tag, string Name)> Entries = new List<(long, dwarf_tag, string)>();

		public EntryList(ElfContext context) => this.context = context;

		/// <summary>
		/// Asks for the same flags for every tag, so that the walk visits all entries.
		/// </summary>
		public UnitHeader.EntryFlags GetTagFlags(dwarf_tag tag) => UnitHeader.GetEntryFlags(true, true);

		/// <summary>
		/// Returning null builds no node tree; only the flat list is kept. The name comes from the
		/// first string attribute with DW_AT_name, resolved through the context.
		/// </summary>
		public UnitHeader.IDebugNode OnEntry(long offset, long topLevelOffset, UnitHeader.RawEntry entry, UnitHeader.IDebugNode parent)
		{
			var name = entry.Attributes.OfType<UnitHeader.RawEntry.Attribute2.StringAttributeBase>().FirstOrDefault(a => a.Name == dwarf_attribute.DW_AT_name);
			Entries.Add((offset, entry.Tag, name?.GetString(context)));
			return null;
		}
	}

	/// <summary>
	/// firstEntry is the size of the unit header: 4 + 2 + 4 + 1 = 11 (0xb) for 32-bit DWARF 4, and
	/// one more byte for DWARF 5's unit type, which gives 0xc.
	/// </summary>
	[Theory]
	[InlineData("arm-dwarf4.elf", 4, 4, 0xb, 0x1f8, 0x8000UL, 0x18c, 0x803aUL, 0x8040UL, 0x1ba, 0x1de)]
	[InlineData("a64-dwarf5.elf", 5, 8, 0xc, 0x226, 0x400120UL, 0x1a8, 0x400180UL, 0x40018cUL, 0x1dc, 0x20c)]
	public void ReadsUnitsAbbreviationsAndEntries(string file, int version, int addressSize, long firstEntry, int sumPoints, ulong sumPointsPc, int pick, ulong inlinedPc, ulong inlinedEnd, long inlinedOffset, long bump)
	{
		using (var context = Open(file))
		{
			var units = UnitHeader.ReadAllHeaders(context.DebugInfoSection.SubReader(true), context.NeedSwap);
			var unit = Assert.Single(units);
			Assert.Equal((version, addressSize, 0UL, (ulong)firstEntry), (unit.Version, (int)unit.AddressSize, unit.AbbrevOffset, unit.FirstEntryOffset));

			var abbreviations = AbbreviationTable.Parse(context.DebugAbbrevSection.SubReader(true), unit.AbbrevOffset);
			var walker = new EntryList(context);
			unit.Walk(context.DebugInfoSection.SubReader(true), abbreviations, walker);
			// Every entry of the unit, children included, in the order they appear.
			Assert.Equal(59, walker.Entries.Count);
			Assert.Equal((firstEntry, dwarf_tag.DW_TAG_compile_unit, "sample.c"), walker.Entries[0]);
			// The byte at the first entry's offset is its abbreviation code. The compile unit's
			// abbreviation has to announce children.
			Assert.True(abbreviations.GetAbbrev(context.DebugInfoSection.SubReader(true).GetData()[firstEntry]).HasChildren);
			// Subprograms come in .debug_info order.
			Assert.Equal(new[] { "main", "pick", "bump", "sum_points", "scale" }, walker.Entries.Where(e => e.Tag == dwarf_tag.DW_TAG_subprogram).Select(e => e.Name));
			Assert.Contains(((long)sumPoints, dwarf_tag.DW_TAG_subprogram, "sum_points"), walker.Entries);

			var reader = new UnitHeader.UnitReader(context, 0);
			var function = reader.ReadEntryAfter(sumPoints);
			// The low_pc of the function, and its frame base as a one-byte expression.
			Assert.Equal((dwarf_tag.DW_TAG_subprogram, "sum_points", sumPointsPc, 0x9c), (function.Tag, function.GetString(dwarf_attribute.DW_AT_name, context), function.GetNumericValue(dwarf_attribute.DW_AT_low_pc), (int)function.GetBlock(dwarf_attribute.DW_AT_frame_base).Single()));
			Assert.Equal(new[] { "total", "i", "w" }, function.GetChildren(false).Select(c => c.GetString(dwarf_attribute.DW_AT_name, context)));
			// Passing true adds p and count ahead of the locals. The symbol-file test marks those
			// two as parameters.
			Assert.Equal(new[] { "p", "count", "total", "i", "w" }, function.GetChildren(true).Select(c => c.GetString(dwarf_attribute.DW_AT_name, context)));

			// GetEntryAt finds the inlined call that covers the PC. Its abstract origin is the
			// offset of bump's own entry.
			var inlined = reader.ReadEntryAfter(pick).GetEntryAt(inlinedPc);
			Assert.Equal((dwarf_tag.DW_TAG_inlined_subroutine, inlinedOffset, (ulong)bump), (inlined.Tag, inlined.Offset, inlined.GetNumericValue(dwarf_attribute.DW_AT_abstract_origin)));
			// 0x40 past the start is outside the inlined range in both files, so no entry is
			// found.
			Assert.Null(reader.ReadEntryAfter(pick).GetEntryAt(inlinedPc + 0x40));
			Assert.Null(reader.ReadEntryAfter(pick).GetEntryAt(inlinedEnd)); // high_pc is one past the end
		}
	}

	// `readelf --debug-dump=decodedline` rows as line@address ("-" = end of sequence)
	const string ArmDwarf4Lines = "24@8000 25@8000 26@8000 26@8000 26@8000 26@8002 24@8004 25@800c 20@800e 20@8010 27@8010 17@8010 19@8010 20@8010 20@8010 20@8012 28@8012 19@8012 20@8018 28@801a 28@801e 28@8020 29@8022 29@8022 29@8028 26@8028 26@8028 32@802e 25@8030 31@8032 32@8032 40@8038 41@8038 34@8038 36@8038 36@8038 36@8040 42@8040 43@8040 43@8040 44@8042 44@8046 47@8050 48@8054 48@8054 49@805e 49@805e 50@8066 50@8066 50@806a 50@806c 50@806e 51@8070 -@8080";
	const string A64Dwarf5Lines = "24@400120 25@400120 26@400120 26@400120 26@400120 25@400130 20@400134 20@40013c 27@40013c 17@40013c 19@40013c 20@40013c 20@40013c 20@400140 28@400140 19@400140 20@400148 28@40014c 28@400150 28@400154 29@400158 29@400158 29@400164 26@400164 26@400164 26@400168 26@400170 32@400170 25@400174 31@400178 31@400178 40@40017c 41@40017c 34@40017c 36@40017c 36@40017c 36@40018c 42@40018c 43@40018c 43@40018c 44@400190 44@400194 47@40019c 48@4001a4 48@4001a4 49@4001e4 49@4001e4 50@4001ec 50@4001ec 50@4001f0 50@4001f4 51@4001fc -@400208";

	[Theory]
	[InlineData("arm-dwarf4.elf", 3, ArmDwarf4Lines)]
	[InlineData("a64-dwarf5.elf", 5, A64Dwarf5Lines)]
	public void ReadsLineTables(string file, int lineTableVersion, string expectedRows)
	{
		using (var context = Open(file))
		{
			// The unit is filled in by ReadLineProgram and then read again by ReadLineTable.
			var unit = new LineProgramUnit();
			var files = FileTable2.ReadLineProgram(context.DebugLine.SubReader(true), 0, "/src", context, context.GetUnits()[0], "sample.c", unit);
			// The line table version can differ from the unit version: 3 in the DWARF 4 file. Both
			// file entries resolve to the same full path under the compile directory "/src".
			Assert.Equal((lineTableVersion, 2, "/src/sample.c", "/src/sample.c"), ((int)unit.Header.Version, files.EntryCount, files.GetFilePath(0), files.GetFilePath(1)));
			Assert.True(unit.HasSupportedVersion);

			// One flag per file entry, passed by ref. Only entry 1 is referenced by rows.
			var usedFiles = new bool[files.EntryCount];
			var table = LineTableReader.ReadLineTable(unit, context.DebugLine.SubReader(true), true, ref usedFiles);
			// Rows keep lines zero-based. Adding 1 matches readelf's numbering, so the first ARM
			// row prints as 24@8000.
			Assert.Equal(expectedRows, string.Join(" ", table.Rows.Select(r => (r.HasFlag(LineTableReader.RowFlags.EndSequence) ? "-" : (r.Line + 1).ToString()) + "@" + r.Address.ToString("x"))));
			Assert.Equal("/src/sample.c", table.Rows[0].SourceFile.FullPath);
			Assert.Equal(new[] { false, true }, usedFiles);
			// Row flags follow is_stmt (the first rows are statements, the 6th is not)
			Assert.Equal((true, false), (table.Rows[0].HasFlag(LineTableReader.RowFlags.IsStmt), table.Rows[5].HasFlag(LineTableReader.RowFlags.IsStmt)));
		}
	}

	/// <summary>
	/// Collects the ranges reported while the symbol file is built, and the file handed over at the
	/// end.
	/// </summary>
	class RangeObserver : SymbolObserver
	{
		public readonly List<(ulong, ulong)> Ranges = new List<(ulong, ulong)>();
		public DebugSymbolFile Written;
		public override void AddRange(ulong start, ulong end) => Ranges.Add((start, end));
		public override void OnSymbolFileBuilt(DebugSymbolFile file, UnitHeader.RawEntry.Attribute2.NumericAttributeBase ranges) => Written = file;
	}

	static string TypeName(DebugType type) => type?.GetName(ParseOptions.Multiline | ParseOptions.IgnoreCase);

	[Fact]
	public void BuildsSymbolFilesWithTypesVariablesAndInlineSites()
	{
		using (var context = Open("arm-dwarf5.elf"))
		using (var builder = new SymbolCollection.SymbolCollectionBuilder(context, FileAccess2.Hidden | FileAccess2.Nested | FileAccess2.Archive | FileAccess2.Temporary | FileAccess2.Read | FileAccess2.Compressed))
		{
			var observer = new RangeObserver();
			// The observer must be given the same file object that Create returns.
			var file = DebugSymbolFile.Create(builder, context.GetUnits()[0], observer, 0);
			Assert.Same(file, observer.Written);
			Assert.Equal(("/src/sample.c", 54), (file.FileName, file.LineInfo.Rows.Length));
			// functions with code, in .debug_info order: low_pc and high_pc as readelf shows them
			Assert.Equal(new[] { (0x8050UL, 0x8080UL), (0x8038UL, 0x8050UL), (0x8000UL, 0x8038UL) }, observer.Ranges);

			// top-level records come first (Nested: children follow in blocks)
			var top = file.Entries.GroupBy(m => m.Data.Name + (m.Data.IsFunction ? "()" : "")).ToDictionary(g => g.Key, g => g.First());
			var sum = top["sum_points()"];
			Assert.Equal((0x8000UL, 0x38U, 23, "/src/sample.c"), (sum.Data.StartAddress, sum.Data.Size, sum.Data.Line, sum.Location.File));
			Assert.Equal(new[] { "p", "count", "total", "i", "w" }, sum.Children().Select(c => c.Data.Name));
			Assert.Equal(new[] { true, true, false, false, false }, sum.Children().Select(c => c.Data.IsParameter));
			// A pointer takes 4 bytes on 32-bit ARM.
			Assert.Equal(("point *", 4), (TypeName(sum.Children().First().Type), sum.Children().First().Type.GetSize()));

			// DW_AT_inline 3 (declared and inlined): no code of their own; their inline sites (DIE offsets relative to the unit)
			var bump = top["bump()"];
			// A function that is only inlined is complete in the debug info but has no out-of-line
			// copy and no valid address.
			Assert.True(bump.Data.IsCompleteFunction && !bump.Data.IsOutOfLineFunction && !bump.Data.HasValidAddress);
			Assert.Equal(new[] { (0x1d4, 0x1b0) }, bump.Ranges.Select(r => (r.StartOffset, r.EndOffset)));
			Assert.Equal(new[] { (0x2b8, 0x270) }, top["scale()"].Ranges.Select(r => (r.StartOffset, r.EndOffset)));

			// globals: DW_OP_addr locations and their types
			Assert.Equal((0x9098UL, "point", 8), (top["origin"].Data.StartAddress, TypeName(top["origin"].Type), top["origin"].Type.GetSize()));
			Assert.Equal((0x90a0UL, "volatile unsigned int", 4), (top["counter"].Data.StartAddress, TypeName(top["counter"].Type), top["counter"].Type.GetSize()));
			Assert.Equal((0x8090UL, "const const char[8]", 8), (top["name"].Data.StartAddress, TypeName(top["name"].Type), top["name"].Type.GetSize()));
			// table has no address. Its size is 4 × 3 ints of 4 bytes = 48.
			Assert.Equal((false, "int[4][3]", 48), (top["table"].Data.HasAddress, TypeName(top["table"].Type), top["table"].Type.GetSize()));
			// The typedef u32 resolves to its base type.
			Assert.Equal("unsigned int", ((TypeTable)file.Module).Types.Single(t => t.Name == "u32").ResolveTypedef().Name);

			// The same unit twice through one type merger: every type is stored once and both files point at the same global types
			var merging = new SymbolCollection.SymbolCollectionBuilder(context, FileAccess2.Delete);
			var first = DebugSymbolFile.Create(merging, context.GetUnits()[0], null, 0);
			// The same unit under a second index goes through the same merger, so all of its types
			// are duplicates.
			var second = DebugSymbolFile.Create(merging, context.GetUnits()[0], null, 1);
			var merged = merging.typeMerger.ToTypeTable();
			Assert.Equal(15, merged.Types.Count());
			// Equal type references for every entry show that both files point at the same merged
			// types.
			Assert.Equal(Enumerable.Range(0, first.EntryCount).Select(first.GetTypeReference), Enumerable.Range(0, second.EntryCount).Select(second.GetTypeReference));
			var stream = new MemoryStream();
			merged.Write(new BinaryWriter(stream));
			stream.Position = 0;
			// Writing and then reading the table keeps every type's name and size.
			var loaded = CompletedTypeTable.Read(new BinaryReader(stream));
			Assert.Equal(merged.Types.Select(t => (TypeName(t), t.GetSize())), loaded.Types.Select(t => (TypeName(t), t.GetSize())));
			// After SetModule, new entries resolve their types through the loaded table.
			first.SetModule(loaded);
			Assert.Equal("point", TypeName(new DebugEntry(first, Enumerable.Range(0, first.EntryCount).First(i => first.GetRecord(i).Name == "origin")).Type));
		}
	}

	static SymbolCollection BuildSymbols(ElfContext context, FileAccess2 options = FileAccess2.Hidden | FileAccess2.Archive | FileAccess2.Delete)
	{
		// The builder is disposed after Build; the collection it returns is used afterwards.
		using (var builder = new SymbolCollection.SymbolCollectionBuilder(context, options))
			return builder.Build();
	}

	static DwarfIndexCache BuildIndex(ElfContext context, SymbolCollection symbols)
	{
		var factory = new DwarfExpressionFactory(context);
		var frames = context.FindSection(".debug_frame");
		// The FDE index is built only when the file has a .debug_frame section.
		var fdes = frames == null ? null : new DwarfLowLevelReader(factory, frames, 4, context.Options).BuildFdeIndex();
		return new DwarfIndexCache(symbols, context.GetProcedures(), CacheFlags.Default, 1, ImageSectionInfo.FromFile(context), auxTables: fdes);
	}

	[Theory]
	[InlineData("arm-dwarf4.elf", ".debug_loc", 0xd6, ".debug_ranges", 0x18)]
	[InlineData("arm-dwarf5.elf", ".debug_loclists", 0x77, ".debug_rnglists", 0x13)]
	public void ReadsLocationListsRangesAndVariableLocations(string file, string locSection, long totalList, string rangeSection, long inlinedRanges)
	{
		using (var context = Open(file))
		{
			// `total` in sum_points: lit0 (a value), r0, lit0 (readelf --debug-dump=loc)
			bool v5 = locSection == ".debug_loclists";
			var locReader = context.GetDwarfSection(locSection).SubReader(true);
			ITokenRunner locations = v5 ? new LocationListV5Reader(locReader, 4, true, null) : new LocationListV4Reader(locReader, 4);
			// 0x8000 is passed as the base address. The true flag returns the expression bytes of
			// each entry.
			Assert.Equal(new[] { "8000-8010:30-9F", "8010-8030:50", "8030-8038:30-9F" }, locations.Run(totalList, 0x8000, true).Select(e => $"{e.Start:x}-{e.End:x}:{BitConverter.ToString(e.Expression)}"));
			// With false, only the expression lengths come back: 2 bytes for lit0 + stack_value
			// and 1 for the register.
			Assert.Equal(new[] { "8000-8010:2", "8010-8030:1", "8030-8038:2" }, locations.Run(totalList, 0x8000, false).Select(e => $"{e.Start:x}-{e.End:x}:{e.Length}"));

			// the lexical block of the loop and the inlined scale() (readelf --debug-dump=Ranges; offsets relative to the unit's low_pc)
			var symbols = BuildSymbols(context);
			var unit = symbols.Symbols[0];
			var rangeReader = context.GetDwarfSection(rangeSection).SubReader(true);
			IRangeProvider ranges = v5 ? new DwarfV5RangeListReader(rangeReader, null) : new RangeListReader(rangeReader);
			Assert.Equal(new[] { (0x8000UL, 0x8004UL), (0x800eUL, 0x802eUL) }, ranges.Query(unit.CompileUnit, v5 ? 0xc : 0).Select(r => (r.Start, r.End)));
			// The inlined scale() covers three adjacent pieces: 0x800e + 2 = 0x8010, and 0x8010 +
			// 2 = 0x8012.
			Assert.Equal(new[] { (0x800eUL, 2UL), (0x8010UL, 2UL), (0x8012UL, 8UL) }, ranges.GetRange(unit, (ulong)inlinedRanges).Select(r => (r.Start, r.Length)));

			// locals at a PC inside their function: `total` in r0; `pts` at DW_OP_fbreg -24 with the frame base at the CFA, which .debug_frame
			// gives as r13+24 at 0x8060 in main (sp after the 24-byte prologue)
			var index = BuildIndex(context, symbols);
			var records = Enumerable.Range(0, unit.EntryCount).Select(unit.GetRecord).ToList();
			var sumPoints = records.Single(r => r.Name == "sum_points");
			var locator = new VariableLocator(context, index, new DwarfExpressionFactory(context), unit, sumPoints.FrameOffset, "sum_points", false);
			var dump = new MemoryStream();
			var writer = new StreamWriter(dump);
			// 0x8020 falls in 8010-8030, where the list gives r0. The writer receives a readable
			// dump of the expression.
			var total = locator.GetLocation(records.Single(r => r.Name == "total"), 0x8020, VariableLocator.LocationFlags.None, writer);
			writer.Flush();
			Assert.Equal("r0", total.ToLocation().ToString());
			Assert.Contains("DW_OP_reg0", System.Text.Encoding.UTF8.GetString(dump.ToArray()));
			// At 0x8004 the entry is lit0 + stack_value, a value rather than a location, so
			// nothing is returned.
			Assert.Null(locator.GetLocation(records.Single(r => r.Name == "total"), 0x8004));

			var main = records.Single(r => r.Name == "main");
			var pts = new VariableLocator(context, index, new DwarfExpressionFactory(context), unit, main.FrameOffset, "main", false).GetLocation(records.Single(r => r.Name == "pts"), 0x8060);
			// DW_OP_fbreg -24 added to a CFA of r13+24 gives r13+0. The result still needs the
			// frame base.
			Assert.Equal(("*(r13+0)", true), (pts.ToLocation().ToString(), pts.RequiresFrameBase));
		}
	}

	[Fact]
	public void BuildsSavesAndLoadsSymbolCollectionsAndIndexCaches()
	{
		using (var context = Open("arm-dwarf4.elf"))
		{
			var symbols = BuildSymbols(context);
			Assert.Equal("/src/sample.c", symbols.Symbols.Single().FileName);
			Assert.True(symbols.FindFileIndex("/src/sample.c") >= 0);
			// An unknown file gives -1, not an exception.
			Assert.Equal(-1, symbols.FindFileIndex("/src/other.c"));
			var stream = new MemoryStream();
			symbols.Save(new BinaryWriter(stream));
			stream.Position = 0;
			var loaded = SymbolCollection.Load(new BinaryReader(stream));
			// with the file-to-unit line map (Compressed): a loaded collection saves the same bytes again
			var withLines = new MemoryStream();
			BuildSymbols(context, FileAccess2.Hidden | FileAccess2.Archive | FileAccess2.Delete | FileAccess2.Compressed).Save(new BinaryWriter(withLines));
			withLines.Position = 0;
			var resaved = new MemoryStream();
			SymbolCollection.Load(new BinaryReader(withLines)).Save(new BinaryWriter(resaved));
			// Saving a loaded collection gives exactly the bytes it was loaded from.
			Assert.Equal(withLines.ToArray(), resaved.ToArray());
			Assert.Equal(symbols.Members.Select(m => (m.Data.Name, m.Data.StartAddress, m.Data.Line, m.Data.Flags)), loaded.Members.Select(m => (m.Data.Name, m.Data.StartAddress, m.Data.Line, m.Data.Flags)));
			Assert.Equal((8, "point *"), (loaded.BuildTypeMap()["point"].GetSize(), TypeName(loaded.Members.Single(m => m.Data.Name == "p").Type)));

			// ELF symbols (readelf -s: sum_points 0x8001, 56 bytes) joined with the DWARF records (decl_line 23)
			var index = BuildIndex(context, symbols);
			var sum = index.FindEntryByName("sum_points");
			// The address keeps the low bit of the ELF symbol (0x8001), while DWARF's low_pc is
			// 0x8000.
			Assert.Equal((0x8001UL, 56UL, 23, true), (sum.Address, sum.Size, sum.Location.Line, sum.IsDefinition));
			Assert.Equal((0x9098UL, 8UL, "point"), (index.FindEntryByName("origin").Address, index.FindEntryByName("origin").Size, TypeName(index.FindEntryByName("origin").Symbol.Type)));
			// 0x807f is the last byte of main. 0x8080 is the end of .text and matches no symbol.
			Assert.Equal(("sum_points", "main"), (index.GetSymbolAt(0x8020).Data.Name, index.GetSymbolAt(0x807f).Data.Name));
			Assert.False(index.GetSymbolAt(0x8080).IsValid);
			// by file: the functions complete in the debug info (the inline ones, DW_AT_inline 3)
			Assert.Equal(new[] { "bump", "scale" }, index.GetSymbolsByFile("/src/sample.c").Select(s => s.Data.Name));
			// An unknown file gives null, not an empty list.
			Assert.Null(index.GetSymbolsByFile("/src/other.c"));
			Assert.Equal((8, 1), (index.FindTypeByName("point").GetSize(), index.FindTypeByName("mode").GetSize()));
			Assert.Null(index.FindTypeByName("missing"));

			// Save, then load with .text moved from 0x8000 to 0x10000: symbols, records, ranges and FDE addresses move with it
			var saved = new MemoryStream();
			// 1234 is stored with the cache. Loading with a different value (4321) must throw.
			index.Save(saved, FileAccess2.Read, 1234);
			saved.Position = 0;
			Assert.Throws<Exception>(() => DwarfIndexCache.Load(saved, 4321, CacheFlags.Default, FileAccess2.Read, null));
			saved.Position = 0;
			// .text moves by 0x8000. sum_points goes from 0x8001 to 0x10001, while origin, which
			// is in .data, stays at 0x9098.
			var moved = DwarfIndexCache.Load(saved, 1234, CacheFlags.Default, FileAccess2.Read, new[] { new SectionEntry(".text", 0x10000) });
			Assert.Equal((0x10001UL, 0x9098UL), (moved.FindEntryByName("sum_points").Address, moved.FindEntryByName("origin").Address));
			// 0x10040 is 0x8040 before the move, inside pick's range 0x8038–0x8050.
			Assert.Equal(("sum_points", "pick"), (moved.GetSymbolAt(0x10020).Data.Name, moved.GetSymbolAt(0x10040).Data.Name));
			Assert.False(moved.GetSymbolAt(0x8020).IsValid);
			// .debug_frame FDEs (readelf --debug-dump=frames): pc 0x8000 @0x10, 0x8038 @0x2c, 0x8050 @0x3c
			Assert.Equal(new[] { (0x10000UL, 0x10L), (0x10038UL, 0x2cL), (0x10050UL, 0x3cL) }, moved.auxTables.Select(d => (d.Address, d.RecordOffset)));
			Assert.Equal(index.entries.Select(e => e.Name), moved.entries.Select(e => e.Name));
		}
	}

	static SizeReportSet BuildSizeReport(ElfContext context)
	{
		// Only allocated sections with a non-zero size become partitions.
		var partitions = context.Sections.Where(s => s.Header.IsAllocated && s.Header.Size > 0).Select(s => new DecodingHelpers.ModulePartition(s)).ToArray();
		return SizeReport.Build(BuildIndex(context, BuildSymbols(context)), partitions);
	}

	[Fact]
	public void BuildsAndComparesSizeReports()
	{
		using (var arm = Open("arm-dwarf4.elf"))
		using (var a64 = Open("a64-dwarf5.elf"))
		{
			// readelf -S / -s: .text 0x80 = sum_points 56 + pick 24 + main 48, .data 8 = origin, .bss 4 = counter; .rodata holds name (8 of 24 bytes)
			var armReport = BuildSizeReport(arm);
			Assert.Equal(new[] { ".text", ".rodata", ".data", ".bss" }, armReport.Reports.Keys);
			var text = armReport.Reports[".text"];
			// One group for the single source file. 56 + 24 + 48 = 128 = 0x80, so every byte of
			// .text is annotated.
			Assert.Equal(("/src/sample.c", 0x80UL, 0x80UL), (text.Groups.Single().GroupName, text.Groups.Single().TotalSize, text.AnnotatedBytes));
			Assert.Equal(new[] { ("sum_points", 56UL), ("pick", 24UL), ("main", 48UL) }, text.Entries.Select(e => (e.SymbolName, e.Size)));
			Assert.Equal(("origin", "/src/sample.c"), (armReport.Reports[".data"].Entries.Single().SymbolName, armReport.Reports[".data"].Entries.Single().SourceFile));
			Assert.Equal((8UL, 4UL, 8UL), (armReport.Reports[".data"].AnnotatedBytes, armReport.Reports[".bss"].AnnotatedBytes, armReport.Reports[".rodata"].AnnotatedBytes));

			// the aarch64 build of the same source: .text 0xe8 = 92 + 32 + 108. Merging matches the groups by file name.
			var a64Report = BuildSizeReport(a64);
			var a64Text = a64Report.Reports[".text"];
			Assert.Equal(0xe8UL, a64Text.AnnotatedBytes);
			// Merging makes the other report and its matching group the parents of this report and
			// group. The other report's entries are appended after this report's own.
			text.Merge(a64Text);
			Assert.Same(a64Text, text.Parent);
			Assert.Same(a64Text.Groups.Single(), text.Groups.Single().Parent);
			Assert.Equal(new[] { ("sum_points", 56UL), ("pick", 24UL), ("main", 48UL), ("sum_points", 92UL), ("pick", 32UL), ("main", 108UL) }, text.Entries.Select(e => (e.SymbolName, e.Size)));
			// The other report keeps its own single group.
			Assert.Single(a64Text.Groups);
		}

		// util.c in the compile directory /src/: the Thumb function util_unused (0x8005, 8 bytes) ends .text, util_table starts .rodata at 0x800c
		using (var util = Open("arm-util.elf"))
		{
			var text = BuildSizeReport(util).Reports[".text"];
			Assert.Equal(8UL, text.Entries.Single(e => e.SymbolName == "util_unused").Size);
			// merging matches the group by its normalised name and lists it once
			var other = BuildSizeReport(util).Reports[".text"];
			text.Merge(other);
			// The group name keeps the doubled slash from joining "/src/" and "util.c".
			Assert.Equal("/src//util.c", other.Groups.Single().GroupName);

			// reports of different files: the other report keeps its own groups, this one gains the unmatched ones
			using (var arm = Open("arm-dwarf4.elf"))
			{
				var sample = BuildSizeReport(arm).Reports[".text"];
				sample.Merge(other);
				Assert.Equal("/src//util.c", other.Groups.Single().GroupName);
				// The group that does not match is added after this report's own group.
				Assert.Equal(new[] { "/src/sample.c", "/src//util.c" }, sample.Groups.Select(g => g.GroupName));
			}
		}
	}

	[Fact]
	public void StreamReaderDecodesLeb128StringsAndByteOrder()
	{
		// true reads multi-byte values as big-endian: 0x12, 0x34 gives 0x1234 below.
		var reader = new DecodingHelpers.DwarfStreamReader(new byte[] { 0xe5, 0x8e, 0x26, 0x7f, 0x80, 0x7f, (byte)'a', (byte)'b', 0, 0x12, 0x34, 0x56, 0x78, (byte)'z' }, true);
		Assert.Equal((624485UL, -1L, -128L), (reader.NextULEB128(), reader.NextSLEB128(), reader.NextSLEB128()));
		Assert.Equal(("ab", 0x1234U, 0x5678UL), (reader.ReadString(), (uint)reader.ReadUInt16(), reader.ReadIntegralValue(2)));
		Assert.Equal("z", reader.ReadString());
		Assert.True(reader.HasReached_EOF);
		// ReadByte reports the end with -1, while the reads below throw.
		Assert.Equal(-1, reader.ReadByte());
		Assert.Throws<EndOfStreamException>(() => reader.ReadLEB128U32());
		Assert.Throws<EndOfStreamException>(() => reader.ReadUInt32());
		reader.Position = 12;
		// Position 12 leaves only two bytes, so Read returns a short count of 2.
		Assert.Equal(2, reader.Read(new byte[4], 0, 4));
		// With false the same four bytes are read little-endian.
		Assert.Equal(0x78563412U, new DecodingHelpers.DwarfStreamReader(new byte[] { 0x12, 0x34, 0x56, 0x78 }, false).ReadUInt32());
		int position = 1;
		// The static reader starts at index 1 and moves past the three bytes it used, ending at 4.
		Assert.Equal((624485UL, 4), (DecodingHelpers.DwarfStreamReader.ReadULEB128(new byte[] { 0x23, 0xe5, 0x8e, 0x26 }, ref position), position));
		// attribute values widen with sign extension; references add the unit offset
		Assert.Equal(ulong.MaxValue, new UnitHeader.RawEntry.Attribute2.ValueAttribute<sbyte>(dwarf_attribute.DW_AT_const_value, -1, UnitHeader.RawEntry.Attribute2.AttributeClass.Constant).GetNumericValue());
		// The relocated reference adds the unit offset: 0xa0 + 0x100 = 0x1a0.
		Assert.Equal(0x1a0UL, new UnitHeader.RawEntry.Attribute2.RelocatedAttribute<ushort>(dwarf_attribute.DW_AT_type, 0xa0, UnitHeader.RawEntry.Attribute2.AttributeClass.Reference, 0x100).GetNumericValue());
	}

	[Fact]
	public void ReadsSparseAbbreviationsAndDwarf64AndBigEndianUnitHeaders()
	{
		// codes 1, 2 and 5 (not sequential: looked up through the index map); code 5 has an implicit constant (-3)
		var abbrevs = new byte[] { 1, 0x11, 1, 0x03, 0x08, 0, 0, 2, 0x2e, 0, 0x03, 0x08, 0, 0, 5, 0x34, 0, 0x0b, 0x21, 0x7d, 0, 0, 0 };
		var table = AbbreviationTable.Parse(new DecodingHelpers.DwarfStreamReader(abbrevs, false), 0);
		Assert.Equal((dwarf_tag.DW_TAG_compile_unit, true, dwarf_tag.DW_TAG_subprogram), (table.GetAbbrev(1).Tag, table.GetAbbrev(1).HasChildren, table.GetAbbrev(2).Tag));
		Assert.Equal((dwarf_tag.DW_TAG_variable, dwarf_form.DW_FORM_implicit_const, -3L), (table.GetAbbrev(5).Tag, table.GetAbbrev(5).Attributes[0].Form, table.GetAbbrev(5).Attributes[0].ImplicitConst));
		// Code 3 is not in the table, so looking it up throws.
		Assert.Throws<Exception>(() => table.GetAbbrev(3));

		// 64-bit DWARF 4 unit: 0xffffffff, 8-byte length, version, 8-byte abbreviation offset, address size
		var dwarf64 = new byte[] { 0xff, 0xff, 0xff, 0xff, 11, 0, 0, 0, 0, 0, 0, 0, 4, 0, 0x20, 0, 0, 0, 0, 0, 0, 0, 4 };
		var unit = Assert.Single(UnitHeader.ReadAllHeaders(new DecodingHelpers.DwarfStreamReader(dwarf64, false), false));
		// The first entry follows the 23-byte header: 4 + 8 + 2 + 8 + 1.
		Assert.Equal((true, (ushort)4, 0x20UL, (byte)4, 23UL), (unit.Is64Bit, unit.Version, unit.AbbrevOffset, unit.AddressSize, unit.FirstEntryOffset));
		// big-endian DWARF 5 unit: version, unit type, address size, then the abbreviation offset
		var bigEndian = new byte[] { 0, 0, 0, 8, 0, 5, 1, 4, 0, 0, 0, 0x10 };
		var v5 = UnitHeader.ReadHeader(new DecodingHelpers.DwarfStreamReader(bigEndian, true), true);
		Assert.Equal(((ushort)5, 0x10UL, (byte)4, true), (v5.Version, v5.AbbrevOffset, v5.AddressSize, v5.IsBigEndian));
		// Index 7 is the address-size byte. A size of 3 is rejected.
		bigEndian[7] = 3;
		Assert.Throws<Exception>(() => UnitHeader.ReadHeader(new DecodingHelpers.DwarfStreamReader(bigEndian, true), true));
		// big-endian DWARF 4 unit with one variable: a DW_FORM_block2 location (length 2, big-endian), then an inline name
		var blockAbbrevs = new byte[] { 1, 0x34, 0, 0x02, 0x03, 0x03, 0x08, 0, 0, 0 };
		// The 11-byte header (length 15, version 4, abbreviation offset 0, address size 4) puts
		// the only entry at offset 11.
		var blockUnit = new byte[] { 0, 0, 0, 15, 0, 4, 0, 0, 0, 0, 4, 1, 0, 2, 0x91, 0x68, (byte)'x', 0, 0 };
		// A null context is enough here because the name is stored inline in the entry.
		var walker = new EntryList(null);
		UnitHeader.ReadHeader(new DecodingHelpers.DwarfStreamReader(blockUnit, true), true).Walk(new DecodingHelpers.DwarfStreamReader(blockUnit, true), AbbreviationTable.Parse(new DecodingHelpers.DwarfStreamReader(blockAbbrevs, true), 0), walker);
		Assert.Equal((11L, dwarf_tag.DW_TAG_variable, "x"), Assert.Single(walker.Entries));
	}

	/// <summary>
	/// Runs each program on its own and adds its result to one builder, with SetState before each
	/// one. The expected strings show that a later program acts as the frame base of the earlier
	/// one. A program that gives no location, or whose result cannot be added, makes the whole
	/// result null.
	/// </summary>
	static string Locate(params byte[][] programs)
	{
		var builder = new LocationList.ExpressionBuilder();
		foreach (var program in programs)
		{
			builder.SetState();
			if (!(new DwarfExpressionFactory(null).CreateExpression(program, default, null).RunProgram() is DwarfProgramBasedLocation.XdiaLocationCaptureObject location) || !location.TryAppendTo(builder))
				return null;
		}
		return builder.Build()?.ToLocation()?.ToString();
	}

	[Fact]
	public void EvaluatesLocationExpressionsAndCallFrameRules()
	{
		Assert.Equal("*(r7+12)", Locate(new byte[] { 0x77, 0x0c }));
		Assert.Equal("*(r7+20)", Locate(new byte[] { 0x77, 0x0c, 0x23, 0x08 }));
		Assert.Equal("r33", Locate(new byte[] { 0x90, 0x21 }));
		// DW_OP_fbreg -24 with DW_OP_breg13 8 as the frame base: the frame base is an address, not dereferenced
		Assert.Equal("*(r13+-16)", Locate(new byte[] { 0x91, 0x68 }, new byte[] { 0x7d, 0x08 }));
		// values are no locations: lit0 + stack_value, reg0 + plus_uconst, an absolute address
		Assert.Null(Locate(new byte[] { 0x30, 0x9f }));
		Assert.Null(Locate(new byte[] { 0x50, 0x23, 0x04 }));
		Assert.Null(Locate(new byte[] { 0x03, 0, 0x80, 0, 0 }));

		// CIE: CFA = r13+0; FDE at 0x100 (code alignment 2): +2 CFA offset 8, remember, +2 offset 16, +2 restore (8), +2 CFA expression
		var cie = new DwarfLowLevelReader.DwarfCieRecord { CodeAlignment = 2, DataAlignment = -4, AddressSize = 4, Instructions = new byte[] { 0x0c, 0x0d, 0x00 } };
		// Each advance of one unit is multiplied by the code alignment 2, so the rule changes at
		// 0x102, 0x104, 0x106 and 0x108.
		var fde = new DwarfLowLevelReader.DwarfFdeRecord { DeclaringCie = cie, InitialLocation = 0x100, FinalPC = 0x10a, Instructions = new byte[] { 0x41, 0x0e, 0x08, 0x0a, 0x41, 0x0e, 0x10, 0x41, 0x0b, 0x41, 0x0f, 0x01, 0x9c } };
		var rows = new ulong[] { 0x100, 0x101, 0x102, 0x104, 0x106, 0x108 }.Select(pc => DwarfLowLevelReader.GenerateRow(new DwarfExpressionFactory(null), cie, fde, null, pc).Row);
		// 0x101 still has the CIE rule. At 0x108 the CFA is an expression, and no row text is
		// produced.
		Assert.Equal(new[] { "CFA = r13+0", "CFA = r13+0", "CFA = r13+8", "CFA = r13+16", "CFA = r13+8", null }, rows.Select(r => r?.ToString()));
	}

	[Fact]
	public void FilesWithoutDebugInfoGiveEmptyCollections()
	{
		using (var context = new ElfContext(Path.Combine(Path.GetDirectoryName(Data("sample.c")), "..", "elf", "blink-arm.elf"), null, null, false))
		{
			Assert.Empty(context.GetUnits());
			Assert.Empty(BuildSymbols(context).Symbols);
			// A missing section read with false is empty.
			Assert.Equal(0, context.DebugLineStrSection.SubReader(false).Length);
			// Asking for .debug_info with true throws when the file has no debug info.
			Assert.Throws<InvalidDataException>(() => context.DebugInfoSection.SubReader(true));
		}
	}
}
