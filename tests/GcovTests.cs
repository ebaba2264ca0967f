using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

// counter.o, counter-v4t.o, counter.elf and their source are in tests/data/gcov (build.sh rebuilds them); the expected values were read off
// `arm-none-eabi-readelf -S -s -r -x .data counter.o` and `readelf -s counter.elf`. Detach rewrites its input, so the tests
// work on copies in a temp folder.
public class GcovTests : IDisposable
{
	/// <summary>
	/// Each test gets its own class instance under xUnit, so each test gets its own folder, and
	/// Dispose deletes that folder with everything in it.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "gcovtest-" + Guid.NewGuid().ToString("N"));

	/// <summary>
	/// CallerFilePath is filled in when the code is compiled, so the data is found next to this
	/// source file whatever the working directory is.
	/// </summary>
	static string Data(string area, string name, [CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source), "data", area, name);

	public GcovTests() => Directory.CreateDirectory(_Dir);

	public void Dispose() => Directory.Delete(_Dir, true);

	string Copy(string area, string name)
	{
		string result = Path.Combine(_Dir, name);
		// File.Copy doesn't overwrite, so copying the same name twice in one test throws.
		File.Copy(Data(area, name), result);
		return result;
	}

	static string[] SectionNames(string path)
	{
		using (var elf = new ElfContext(path, DecodingHelpers.ElfReaderOptions.AllFiles, (SectionEntry[])null, true))
			return elf.Sections.Select(s => s.Name).ToArray();
	}

	[Fact]
	public void DetachesReadsBackAndBindsCoverageOfAnArmObject()
	{
		string obj = Copy("gcov", "counter.o");
		var written = File.GetLastWriteTime(obj);

		// The .sc0 lands next to the object, and the list takes the output name with its extension
		// changed to .sclist, inside the "out" folder.
		var stats = new GcovDetacher().Detach(Path.Combine(_Dir, "out", "app.elf"), new[] { obj }, NodeFlags.Secondary);

		Assert.Equal((1, 1), (stats.FileCount, stats.BlockCount));
		string sc0 = Path.Combine(_Dir, "counter.sc0");
		Assert.Equal(new[] { sc0 }, File.ReadAllLines(Path.Combine(_Dir, "out", "app.sclist")));

		// gcov_info (GCC 12: version, next, stamp, checksum, filename, merge[8], n_functions, functions) from .data+0,
		// the filename, the gcov_fn_info of accumulate (.data+0x5c) and clamp (.data+0x44), then the functions array.
		var coverage = GcovDetacher.ReadDetachedCoverage(sc0).Single();
		Assert.Equal(("/src/counter.gcda", "12.2", 134), (coverage.FileName, coverage.Version, coverage.Data.Length));
		Assert.Equal(0x4232322au, BitConverter.ToUInt32(coverage.Data, 0));
		Assert.Equal(2, BitConverter.ToInt32(coverage.Data, 0x34));
		// The counter sizes are 8 bytes a counter: accumulate has 2 counters (16 bytes) and clamp
		// has 1 (8 bytes), matching ctrs[0].num below. The merge function is listed with size -1.
		Assert.Equal(new[] { ("__gcov_merge_add", -1), ("__gcov0.accumulate", 16), ("__gcov0.clamp", 8) }, coverage.Symbols.Select(s => (s.Name, s.Size)));
		var D = ObjectCoverage.RelocKind.Data;
		var S = ObjectCoverage.RelocKind.String;
		// The relocations follow the reading order described above, not offset order: the
		// functions-array pointer at 56 comes after both function records.
		Assert.Equal(new[] { (16u, D), (20u, S), (78u, D), (98u, S), (102u, D), (122u, S), (56u, D), (126u, D), (130u, D) }, coverage.Relocations.Select(r => (r.Offset, r.Kind)));
		// no relocation at the file-name offset (16): no name
		Assert.Null(new ObjectCoverage { Data = coverage.Data, Relocations = coverage.Relocations.Skip(1).ToArray() }.FileName);
		// filename -> 60, functions -> 126 -> { 78, 102 }; counter symbols 1 and 2; ctrs[0].num 2 and 1
		Assert.Equal(new[] { 60, 126, 78, 102, 1, 2, 0, 0, 2, 1 }, new[] { 16, 56, 126, 130, 98, 122, 78, 102, 94, 118 }.Select(o => BitConverter.ToInt32(coverage.Data, o)));

		// Both arrays only call the coverage constructors (_sub_I_00100_0 -> __gcov_init, _sub_D_00100_1 -> __gcov_exit, a Thumb 'b' at offset 0).
		var names = SectionNames(obj);
		// Secondary keeps the constructor arrays but renames them with a ".detached." prefix, so
		// no section keeps an .init_array or .fini_array name.
		Assert.Contains(".detached..init_array.00100", names);
		Assert.Contains(".detached..fini_array.00100", names);
		Assert.DoesNotContain(names, n => n.StartsWith(".init_array") || n.StartsWith(".fini_array"));
		// Detach rewrites the object but keeps its write time; the Primary up-to-date check
		// compares this time with the .sc0.
		Assert.Equal(written, File.GetLastWriteTime(obj));

		var bound = SymbolResolver.ResolveSymbols(Data("gcov", "counter.elf"), new[] { coverage }).Items.Single();
		// In the linked image the merge function binds to 0 and the two counter arrays bind to
		// their addresses in counter.elf.
		Assert.Equal(new[] { 0UL, 0x20000088UL, 0x20000080UL }, bound.Symbols.Select(s => s.Value));
	}

	[Fact]
	public void DetachesTheConstructorsOfAnArmV4TObject()
	{
		// arm7tdmi ARM code: 'bx lr' in both constructors carries an R_ARM_V4BX relocation with symbol index 0.
		string obj = Copy("gcov", "counter-v4t.o");
		// A block count of 1 shows that the symbol-0 relocations didn't stop the constructors
		// being detached.
		Assert.Equal(1, new GcovDetacher().Detach(Path.Combine(_Dir, "app"), new[] { obj }, NodeFlags.Secondary).BlockCount);
		Assert.DoesNotContain(SectionNames(obj), n => n.StartsWith(".init_array") || n.StartsWith(".fini_array"));
	}

	[Fact]
	public void PrimaryFlagSkipsUpToDateCoverageAndOnlySecondaryRenamesSections()
	{
		string obj = Copy("gcov", "counter.o");
		string list = Path.Combine(_Dir, "app");
		var detacher = new GcovDetacher();

		// None writes the coverage but leaves the section names as they were.
		Assert.Equal(1, detacher.Detach(list, new[] { obj }, NodeFlags.None).BlockCount);
		Assert.Contains(".init_array.00100", SectionNames(obj));

		// With an .sc0 newer than the object, Primary still counts the file but detaches no block.
		var skipped = detacher.Detach(list, new[] { obj }, NodeFlags.Primary);
		Assert.Equal((1, 0), (skipped.FileCount, skipped.BlockCount));
		// Setting the object one second newer than its .sc0 makes the coverage out of date, so
		// Primary detaches again.
		File.SetLastWriteTime(obj, File.GetLastWriteTime(Path.ChangeExtension(obj, ".sc0")).AddSeconds(1));
		Assert.Equal(1, detacher.Detach(list, new[] { obj }, NodeFlags.Primary).BlockCount);
	}

	[Fact]
	public void ExpandsListsAndWildcardsAndWritesEmptyCoverageForPlainObjects()
	{
		Copy("gcov", "counter.o");
		string plain = Copy("elf", "blink-arm.o");
		string list = Path.Combine(_Dir, "out", "app.elf");

		// ';' separates entries and '*' is expanded. The missing file is skipped without an error,
		// so FileCount is 2.
		var stats = new GcovDetacher().Detach(list, new[] { Path.Combine(_Dir, "*.o") + ";" + Path.Combine(_Dir, "missing.o") }, NodeFlags.Secondary);

		Assert.Equal((2, 1), (stats.FileCount, stats.BlockCount));
		// The order of the list isn't fixed, hence the sort.
		Assert.Equal(new[] { "blink-arm.sc0", "counter.sc0" }, File.ReadAllLines(Path.ChangeExtension(list, ".sclist")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
		// An object without coverage still gets an .sc0, with no entries, and the object itself
		// stays byte for byte the same.
		Assert.Empty(GcovDetacher.ReadDetachedCoverage(Path.ChangeExtension(plain, ".sc0")));
		Assert.Equal(File.ReadAllBytes(Data("elf", "blink-arm.o")), File.ReadAllBytes(plain));
	}

	[Fact]
	public void RejectsForeignCoverageFilesAndBindsNothingWithoutMatchingSymbols()
	{
		string bad = Path.Combine(_Dir, "old.sc0");
		File.WriteAllText(bad, "XXDETACHEDCOVERAGEv099");
		// A header that isn't the expected one throws a plain Exception (Assert.Throws checks the
		// exact type).
		Assert.Throws<Exception>(() => GcovDetacher.ReadDetachedCoverage(bad));

		string obj = Copy("gcov", "counter.o");
		new GcovDetacher().Detach(Path.Combine(_Dir, "app"), new[] { obj }, NodeFlags.None);
		var coverage = GcovDetacher.ReadDetachedCoverage(Path.ChangeExtension(obj, ".sc0"));
		// The coverage symbols don't exist in blink-arm.elf, so no item is bound.
		Assert.Empty(SymbolResolver.ResolveSymbols(Data("elf", "blink-arm.elf"), coverage).Items);
	}
}
