using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

// The ELF files and their sources are in tests/data/elf (build.sh rebuilds them); the expected values were read off `readelf -S -s -r -l`.
public class ElfTests
{
	/// <summary>
	/// CallerFilePath is filled in at compile time with this file's path, so the data is found next
	/// to the sources and not under the build output. The tests therefore need the source tree at
	/// run time.
	/// </summary>
	static string Data(string name, [CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source), "data", "elf", name);

	static string TempCopy(string name)
	{
		// The Guid keeps parallel tests from sharing a copy. Tests that edit or save work on the
		// copy, so the checked-in files never change.
		string path = Path.Combine(Path.GetTempPath(), "elftest-" + Guid.NewGuid().ToString("N") + "-" + name);
		File.Copy(Data(name), path);
		return path;
	}

	class LineCollector : ILineSink
	{
		public readonly List<string> Lines = new List<string>();
		public void WriteLine(string line) => Lines.Add(line);
	}

	static ElfFile.DataSection Section(ElfFile file, string name) => file.AllSections.Single(s => s.Name == name);

	[Fact]
	public void OpensElfFilesAndListsSectionsAndSymbols()
	{
		var arm = new ElfFile(Data("blink-arm.elf"));
		Assert.Equal(new[] { "", ".text", ".rel.text", ".data", ".bss", ".ARM.attributes", ".symtab", ".strtab", ".shstrtab" }, arm.AllSections.Select(s => s.Name));
		Assert.Equal(".data", arm.FindSectionByAddress(0x20000002).Name);
		Assert.Equal(".text", arm.FindSectionByAddress(0x08000051).Name);
		// .text is 0x52 bytes from 0x08000000, so 0x08000052 is one past its end. The lookup
		// excludes the end address.
		Assert.Null(arm.FindSectionByAddress(0x08000052));
		// ScopeFlags.Default: no null, section or mapping ($t, $d) symbols
		var blink = arm.GetSymbols().Single(s => s.Name == "blink");
		Assert.Equal(new[] { "greeting", "scratch", "message", "Reset_Handler", "handlers", "blink", "counter" }, arm.GetSymbols().Select(s => s.Name));
		// Index is the position in the whole symbol table (16), not in the filtered list. The
		// address keeps the low bit set, as ARM stores Thumb function addresses.
		Assert.Equal((16, 0x08000001UL, 24UL, ElementKind.Number, ErrorCode.One, 1), (blink.Index, blink.Address, blink.Length, blink.Kind, blink.Binding, blink.SectionIndex));

		var aarch64 = new ElfFile(Data("prog64.elf"));
		Assert.True(aarch64.Header.Running);
		Assert.Equal(12, aarch64.AllSections.Count());
		Assert.Equal(0x400150UL, aarch64.GetSymbols().Single(s => s.Name == "name").Address);
		Assert.Equal(32UL, aarch64.GetSymbols().Single(s => s.Name == "_start").Length);

		using (var context = new ElfContext(Data("blink-arm.elf"), null, null, false))
		{
			var image = new BinaryImage(context, ScopeFlags.Default);
			Assert.Equal(".text", image.Sections[1].Name);
			Assert.Equal(0x08000000UL, image.Sections[1].Address);
			Assert.Equal(0x0800004cUL, image.Symbols.FindByName("greeting").Address);
			Assert.Equal("counter", image.Symbols.FindByAddress(0x20000000).Name);
			// 0x08000005 lies inside blink's 24 bytes, which start at 0x08000001.
			Assert.Equal("blink", image.Symbols.FindContaining(0x08000005).Name);
			Assert.Equal("hello", image.FindSectionByAddress(0x0800004c).ReadString());
			var counter = image.Sections[3].GetPosition(image.Symbols.FindByName("counter"));
			Assert.True(counter.TryReadUInt32(0, out uint value));
			Assert.Equal(5u, value);
			// counter is 4 bytes long, so the position ends there even though the section may
			// continue.
			Assert.False(counter.TryReadUInt32(4, out value));
		}
	}

	[Fact]
	public void DecodesAndResolvesRelocations()
	{
		var obj = new ElfFile(Data("blink-arm.o"), DecodingHelpers.ElfReaderOptions.AllFiles);
		var counts = obj.CountRelocationsPerSymbol();
		// Keyed by symbol index; the values count entries across all relocation sections of the
		// object.
		Assert.Equal(new Dictionary<int, int> { [1] = 2, [2] = 1, [7] = 1, [11] = 2, [15] = 1 }, counts);
		var rodata = Section(obj, ".rel.rodata");
		var relocs = obj.DecodeRelocations(rodata.Data, rodata.Source.Type);
		Assert.Equal(new[] { (0UL, 2, 11), (4UL, 2, 11), (8UL, 2, 15) }, relocs.Select(r => (r.Address, r.Type, r.SymbolIndex)));
		// REL entries carry no addend field; the addend sits in the relocated bytes, as read
		// below.
		Assert.Null(relocs[0].Addend);

		// RELA with addends (AArch64): .rela.eh_frame, 2nd entry is R_AARCH64_PREL32 .text + 8
		var elf64 = new ElfFile(Data("prog64.elf"));
		var ehFrame = Section(elf64, ".rela.eh_frame");
		var rela = elf64.DecodeRelocations(ehFrame.Data, ehFrame.Source.Type)[1];
		Assert.Equal((0x400188UL, 0x105, 1, (ulong?)8), (rela.Address, rela.Type, rela.SymbolIndex, rela.Addend));

		using (var context = new ElfContext(Data("blink-arm.o"), DecodingHelpers.ElfReaderOptions.AllFiles, null, false))
		{
			var image = new BinaryImage(context, ScopeFlags.Empty);
			// .text+0x3c holds R_ARM_ABS32 against the .rodata section symbol (#7), addend 0 in place: the address of 'handlers'
			var text = image.Sections[1];
			// With REL the addend has to be read from the section bytes at the relocation offset
			// before the target can be resolved.
			Assert.True(text.CreatePosition(0x3c, 4).TryReadUInt32(0, out uint addend));
			Assert.True(text.TryGetSymbol(0x3c, out var reloc));
			var target = image.ResolveRelocation(reloc, addend);
			Assert.Equal((".rodata", 0UL), (target.Section.Name, target.Offset));
			Assert.Equal("handlers", image.FindSymbol(image.Symbols.FindByIndex(reloc.SymbolIndex), addend).Name);
			// message = greeting + 1: R_ARM_ABS32 against 'greeting' with the addend 1 in place
			int offset = 0;
			Assert.True(image.Sections[5].GetPosition(image.Symbols.FindByName("message")).TryReadUInt32(ref offset, out addend, out var pointer));
			Assert.Equal((15, 1u), (pointer.SymbolIndex, addend));
			// greeting + 1 points one byte into "hello".
			Assert.Equal("ello", image.ResolveRelocation(pointer, addend).ReadString());
		}
	}

	[Fact]
	public void EditsAndSavesElfFile()
	{
		string source = TempCopy("blink-arm.elf"), target = source + ".out";
		try
		{
			var file = new ElfFile(source);
			var blink = file.GetSymbols().Single(s => s.Name == "blink");
			file.PatchSymbol(blink, 0x08000101, 28);
			var log = new LineCollector();
			// Moving blink rewrites the two absolute words in .text that held its old value. The
			// log lists each one, then the total.
			Assert.Equal(2, file.ApplySymbolPatches(log));
			Assert.Equal(new[] { "0x08000040: R_ARM_ABS32 0x08000001 => 0x08000101", "0x08000044: R_ARM_ABS32 0x08000001 => 0x08000101", "2 relocation(s) patched" }, log.Lines);
			// AddSymbol returns the new entry's table index, which is checked against the saved
			// file below.
			Assert.Equal(18, file.AddSymbol("added", 0x08000010, 1, ElementKind.Number, 4, ErrorCode.One));
			file.AddSection(".extra", new byte[] { 1, 2, 3, 4 }, 0, null, ElfFile.SectionTemplate.TextTemplate);
			file.AddSection(".aligned", new byte[] { 5, 6, 7, 8 }, 0, null, new ElfFile.SectionTemplate { Type = IndexLevel.One, Alignment = 8 });
			file.SetSectionName(Section(file, ".ARM.attributes"), ".renamed");
			file.Save(target);

			var saved = new ElfFile(target);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, Section(saved, ".extra").Data);
			Assert.Equal((8UL, 0UL), (Section(saved, ".aligned").Source.AddressAlignment, Section(saved, ".aligned").Source.EntrySize));
			// Renaming changes only the name string; the section keeps its place in the table.
			Assert.Equal(5, Section(saved, ".renamed").Index);
			var symbols = saved.GetSymbols();
			Assert.Equal((0x08000101UL, 28UL), symbols.Where(s => s.Name == "blink").Select(s => (s.Address, s.Length)).Single());
			var added = symbols.Single(s => s.Name == "added");
			Assert.Equal((18, 0x08000010UL, 4UL, ElementKind.Number, ErrorCode.One, 1), (added.Index, added.Address, added.Length, added.Kind, added.Binding, added.SectionIndex));
			Assert.Equal(0x08000101u, BitConverter.ToUInt32(Section(saved, ".text").Data, 0x40));
			// Flash holds .text from 0x08000000. The .data segment runs at 0x20000000 and is
			// loaded from right after .text, at 0x08000052.
			Assert.Equal(new[] { (0x08000000UL, 0x08000000UL, 0x52UL), (0x20000000UL, 0x08000052UL, 4UL) },
				saved.ProgramHeaders.Segments.Select(p => (p.VirtualAddress, p.PhysicalAddress, p.FileSize)));
			// The segment offset follows .text to wherever the rewrite placed it, so it is
			// recomputed rather than copied.
			Assert.Equal(Section(saved, ".text").FileOffset, (long)saved.ProgramHeaders.Segments[0].Offset);

			// The readelf check runs only where binutils is installed; elsewhere it is silently
			// skipped.
			if (File.Exists("/usr/bin/readelf"))
			{
				var readelf = Process.Start(new ProcessStartInfo("/usr/bin/readelf", $"-W -S -s \"{target}\"") { RedirectStandardOutput = true, RedirectStandardError = true });
				string output = readelf.StandardOutput.ReadToEnd(), errors = readelf.StandardError.ReadToEnd();
				readelf.WaitForExit();
				// Any readelf warning about the headers fails the test.
				Assert.Equal("", errors);
				Assert.Contains(" .extra ", output);
				// The 1 column is .text's section index.
				Assert.Contains("08000010     4 FUNC    GLOBAL DEFAULT    1 added", output);
			}
		}
		finally
		{
			File.Delete(source);
			File.Delete(target);
		}
	}

	[Fact]
	public void ReadsBigEndianRecords()
	{
		var little = new ElfFile(Data("blink-arm.o"), DecodingHelpers.ElfReaderOptions.AllFiles);
		var big = new ElfFile(Data("blink-armbe.o"), DecodingHelpers.ElfReaderOptions.AllFiles);
		Assert.True(big.Header.Overflow);
		// The big-endian object must decode to the same layout, symbol for symbol and field for
		// field.
		Assert.Equal(little.AllSections.Select(s => (s.Name, s.FileOffset, s.Source.Size, s.Source.Info)), big.AllSections.Select(s => (s.Name, s.FileOffset, s.Source.Size, s.Source.Info)));
		var expected = little.GetSymbols(ScopeFlags.Empty);
		// Empty scope keeps every entry, including the null, section and mapping symbols hidden by
		// Default.
		Assert.Equal(17, expected.Count);
		Assert.Equal(expected, big.GetSymbols(ScopeFlags.Empty));

		// relocations, as the file and the context decode them
		Func<ElfFile, IEnumerable<MemberReference>> relocations = f => f.AllSections.Where(s => s.Source.Type == DecodingHelpers.SHT_REL).SelectMany(s => f.DecodeRelocations(s.Data, s.Source.Type));
		Assert.Equal(7, relocations(little).Count());
		Assert.Equal(relocations(little), relocations(big));
		using (var context = new ElfContext(Data("blink-armbe.o"), DecodingHelpers.ElfReaderOptions.AllFiles, null, false))
			Assert.Equal(relocations(little), context.Sections.Where(s => s.Header.Type == DecodingHelpers.SHT_REL).SelectMany(context.ReadRelocations));
	}

	[Fact]
	public void SavingKeepsOnlyLoadSegments()
	{
		// prog64.elf also has GNU_STACK and GNU_RELRO (over .data) program headers
		string source = TempCopy("prog64.elf"), target = source + ".out";
		try
		{
			// Saving with no edits still rewrites the program headers.
			new ElfFile(source).Save(target);
			var saved = new ElfFile(target);
			// Type 1 is PT_LOAD. The GNU_STACK and GNU_RELRO entries are dropped.
			Assert.Equal(new[] { (1u, 0x400120UL, 0x74UL), (1u, 0x4001a8UL, 8UL) }, saved.ProgramHeaders.Segments.Select(p => (p.Type, p.VirtualAddress, p.FileSize)));
			Assert.Equal(new ElfFile(source).GetSymbols(), saved.GetSymbols());
		}
		finally
		{
			File.Delete(source);
			File.Delete(target);
		}
	}

	[Fact]
	public void SavedProgramRunsWithItsPatch()
	{
		// exit-a64.elf: a PIE linked at 0 at the default page size (64 KiB). Saved, it keeps its two LOAD segments (from .gnu.hash and
		// .dynamic; none for the unallocated sections at 0), each at a file offset congruent to its address
		string source = TempCopy("exit-a64.elf"), target = source + ".out";
		try
		{
			var file = new ElfFile(source);
			Section(file, ".data").Data[0] = 7; // exit_code: 42 => 7
			file.Save(target);
			var segments = new ElfFile(target).ProgramHeaders.Segments;
			// 0x10170 is 0x170 plus one 64 KiB page.
			Assert.Equal(new[] { 0x120UL, 0x10170UL }, segments.Select(p => p.VirtualAddress));
			// The loader maps segments page by page, so offset and address must agree modulo the
			// alignment. For example, 0x10170 % 0x10000 = 0x170, so the file offset must also end
			// in 0x170 within its page.
			Assert.All(segments, p => Assert.Equal(p.VirtualAddress % p.Alignment, p.Offset % p.Alignment));
			// The saved program can only be executed on Linux arm64.
			if (OperatingSystem.IsLinux() && RuntimeInformation.OSArchitecture == Architecture.Arm64)
			{
				File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserExecute);
				var run = Process.Start(target);
				run.WaitForExit();
				Assert.Equal(7, run.ExitCode);
			}
		}
		finally
		{
			File.Delete(source);
			File.Delete(target);
		}
	}

	[Fact]
	public void RejectsFilesItCannotRewrite()
	{
		string path = TempCopy("blink-arm.elf");
		try
		{
			byte[] bytes = File.ReadAllBytes(path);
			// A nonzero byte in padding is data the writer can't place. Opening refuses the file
			// rather than dropping the byte on save.
			bytes[0xc6] = 0xff; // the padding between .text and .data
			File.WriteAllBytes(path, bytes);
			Assert.Contains("not occupied by any known entity", Assert.Throws<Exception>(() => new ElfFile(path)).Message);
			bytes[0xc6] = 0;
			// One extra byte after the last known entity.
			File.WriteAllBytes(path, bytes.Concat(new byte[] { 0 }).ToArray());
			Assert.Contains("Unaccounted data at the end", Assert.Throws<Exception>(() => new ElfFile(path)).Message);

			File.WriteAllText(path, "!<arch>\n");
			// With true the constructor reports failure through IsValid; with false it throws
			// InvalidDataException.
			using (var context = new ElfContext(path, DecodingHelpers.ElfReaderOptions.AllFiles, null, true))
				Assert.False(context.IsValid);
			Assert.Throws<InvalidDataException>(() => new ElfContext(path, DecodingHelpers.ElfReaderOptions.AllFiles, null, false));
			// cut inside the file header, and before the section headers (at 732)
			foreach (int length in new[] { 40, 700 })
			{
				File.WriteAllBytes(path, bytes.Take(length).ToArray());
				using (var context = new ElfContext(path, null, null, true))
					Assert.False(context.IsValid);
			}
			// Without the AllFiles option an object file is rejected.
			Assert.Throws<InvalidDataException>(() => new ElfFile(Data("blink-arm.o")));
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Theory]
	[InlineData(0x08000001u, 0xfffef7feu)]
	[InlineData(0x08401001u, 0xfffef3ffu)]
	public void PatchesThumbCalls(uint newTarget, uint expected)
	{
		// 'bl' at 0x08001000 to 0x08001100, and to the new targets, as encoded by arm-none-eabi-ld
		byte[] data = BitConverter.GetBytes(0xf87ef000u);
		using (var writer = new PatchFormats.RelocationWriter(null))
			writer.PatchRelocation(0x08001000, (int)PatchFormats.RelocationWriter.ARMRelocationType.R_ARM_THM_CALL, 0x08001101, newTarget, data, 0);
		Assert.Equal(expected, BitConverter.ToUInt32(data, 0));
	}
}
