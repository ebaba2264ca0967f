using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class ContractAndIoTests
{
	// A record written with BinaryStreamWriter and BufferWriter reads back through BinaryStreamReader,
	// BufferReader, StringTable, BinaryBlockReader and the LEB128 readers.
	static readonly byte[] Leb = { 0xD4, 0x7D, 0xE5, 0x8E, 0x26 }; // -300 (signed), 624485

	[Fact]
	public void BinaryRecordRoundTripsThroughAllReaders()
	{
		// Offsets into this table: 1 is "main" and 6 is "app.c".
		var strings = new StringTable(System.Text.Encoding.UTF8.GetBytes("\0main\0app.c\0"));

		// 12 bytes are exactly an Int32 plus a UInt64. GetBufferChecked throws if the buffer is
		// not completely filled.
		var fixedPart = new BufferWriter(12);
		fixedPart.WriteInt32(1);
		fixedPart.WriteUInt64(0x8000_1234UL);

		var ms = new MemoryStream();
		// ms must stay open after the writer is disposed, since it is rewound and read again
		// below.
		using (var w = new BinaryStreamWriter(ms, false))
		{
			w.WriteBytes(fixedPart.GetBufferChecked());
			w.WriteInt32PrefixedString("ünï");
			w.WriteInt16(-2);
			w.WriteBytes(Leb);
			w.WriteInt32(6);
		}

		ms.Position = 0;
		using (var r = new BinaryStreamReader(ms, false))
		{
			var head = new BufferReader(r.ReadBytes(12));
			Assert.Equal("main", strings.GetString(head.ReadInt32()));
			Assert.Equal(0x8000_1234UL, head.ReadUInt64());
			Assert.Equal("ünï", r.ReadInt32PrefixedString());
			Assert.Equal(-2, r.ReadInt16());
			// The LEB128 values are read straight from ms, between reads through r, so reads must
			// follow the written order.
			Assert.Equal(-300, BinaryStreamReader.ReadSignedLeb128(ms));
			Assert.Equal(624485UL, BinaryStreamReader.ReadUnsignedLeb128(ms));
			Assert.Equal("app.c", strings.GetString(r.ReadInt32()));
		}

		// The varints start after 12 fixed bytes, a 4-byte length, the UTF-8 text and an Int16.
		// Since ü and ï take 2 bytes each, that is 12 + 4 + 5 + 2 = 23.
		int lebAt = 12 + 4 + System.Text.Encoding.UTF8.GetByteCount("ünï") + 2;
		var block = new BinaryBlockReader(ms.ToArray(), lebAt);
		Assert.Equal(-300, block.ReadVarint32());
		Assert.Equal(624485, block.ReadVarint(false));
		var buf = new BufferReader(ms.ToArray(), lebAt);
		Assert.Equal(-300, buf.ReadLeb128(true));
		Assert.Equal(624485, buf.ReadLeb128(true));
		int index = lebAt;
		Assert.Equal(-300, BinaryStreamReader.ReadSignedLeb128(ms.ToArray(), ref index));
		// -300 takes two bytes, so the index moves past them.
		Assert.Equal(lebAt + 2, index);
	}

	/// <summary>
	/// Signed LEB128 takes the sign from bit 6 of the last byte. That is why 64 needs a second byte
	/// while -64 fits in one.
	/// </summary>
	[Theory]
	[InlineData(new byte[] { 0x3F }, 63)]
	[InlineData(new byte[] { 0xC0, 0x00 }, 64)]
	[InlineData(new byte[] { 0x40 }, -64)]
	[InlineData(new byte[] { 0xBF, 0x7F }, -65)]
	[InlineData(new byte[] { 0x80, 0x7F }, -128)]
	[InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 }, long.MaxValue)]
	[InlineData(new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x7F }, long.MinValue)]
	public void SignedLeb128SignBoundaries(byte[] data, long value)
	{
		int index = 0;
		Assert.Equal(value, BinaryStreamReader.ReadSignedLeb128(data, ref index));
		Assert.Equal(value, BinaryStreamReader.ReadSignedLeb128(new MemoryStream(data)));
		Assert.Equal(value, new BinaryBlockReader(data).ReadVarint(true));
		Assert.Equal(value, new BufferReader(data).ReadLeb128(true));
		// Unsigned reading agrees only for non-negative values.
		if (value >= 0)
			Assert.Equal(value, new BufferReader(data).ReadLeb128(false));
	}

	[Fact]
	public void TruncatedBinaryDataIsReported()
	{
		int index = 0;
		// A byte array that ends mid-number is reported as too long. Over a stream, the signed
		// reader instead fails with IOException.
		Assert.Throws<Leb128TooLongException>(() => BinaryStreamReader.ReadSignedLeb128(new byte[] { 0x80, 0x80 }, ref index));
		Assert.Throws<IOException>(() => BinaryStreamReader.ReadSignedLeb128(new MemoryStream(new byte[] { 0xFF })));
		Assert.Throws<Leb128TooLongException>(() => BinaryStreamReader.ReadUnsignedLeb128(new MemoryStream(new byte[] { 0x80 })));
		// The block is limited to 3 of the 6 bytes, so a 4-byte read fails. The message names
		// BlockName and the offset.
		var block = new BinaryBlockReader(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 3) { BlockName = "hdr" };
		Assert.Equal(3, block.Remaining);
		var e = Assert.Throws<Exception>(() => block.ReadInt32());
		Assert.Equal("hdr corrupt at offset 0", e.Message);
		Assert.Throws<Exception>(() => new BinaryStreamReader(new MemoryStream(new byte[3]), true).ReadInt32());
		Assert.Throws<InvalidOperationException>(() => new BufferWriter(8).GetBufferChecked());
		// A start offset past the array fails at construction.
		Assert.Throws<IndexOutOfRangeException>(() => new BufferReader(new byte[2], 3));
		// A string without a terminating zero throws rather than returning the rest.
		Assert.Throws<Exception>(() => new BufferReader(new byte[] { 0x41, 0x42 }).ReadNullTerminatedString());
	}

	[Fact]
	public void StringTableBoundsAndUnterminatedTail()
	{
		var table = new StringTable(new byte[] { 0, (byte)'a', (byte)'b', 0, (byte)'c' });
		Assert.Equal("", table.GetString(0));
		Assert.Equal("b", table.GetString(2));
		Assert.Equal("c", table.GetString(4));
		// An unterminated tail still reads ("c" at 4). Offsets at or past the end, or negative,
		// give null.
		Assert.Null(table.GetString(5));
		Assert.Null(table.GetString(-1));
	}

	// Glob filters and slash-insensitive path comparison.
	[Fact]
	public void GlobFiltersMatchPathsAndComparerIgnoresSlashKind()
	{
		// A leading "-" makes the filter exclusive, the quotes are stripped, and ";" separates
		// alternatives. With true, matching ignores case.
		GlobFilter filter = GlobPatterns.ParseGlobFilter("-\"*.c;src/?.h\"", true);
		Assert.False(filter.IsInclude);
		Assert.Matches(filter.Pattern, "MAIN.C");
		Assert.Matches(filter.Pattern, "src/x.h");
		// "?" stands for exactly one character.
		Assert.DoesNotMatch(filter.Pattern, "src/xy.h");
		Assert.DoesNotMatch(filter.Pattern, "main.cpp");
		Assert.False(GlobPatterns.ParseGlobFilter("-").HasPattern);
		Regex last = GlobPatterns.GlobToRegex("*.o", false, true);
		Assert.Matches(last, "build/obj/a.o");
		// Regex characters such as "+" and "()" are matched literally.
		Assert.DoesNotMatch(GlobPatterns.GlobToRegex("a+b(1).txt"), "aab1.txt");
		Assert.Matches(GlobPatterns.GlobToRegex("a+b(1).txt"), "a+b(1).txt");

		var set = new HashSet<string>(SlashNormalizingComparer.CaseInsensitive) { @"C:\Src\Main.c" };
		Assert.Contains("c:/src/main.C", set);
		// The culture-sensitive comparer still treats both slash kinds alike, but not letters of
		// different case.
		Assert.Equal(0, SlashNormalizingComparer.CultureSensitive.Compare(@"a\b", "a/b"));
		Assert.NotEqual(0, SlashNormalizingComparer.CultureSensitive.Compare(@"a\B", "a/b"));
	}

	// Versions, token files, macro substitution and group replacement.
	[Fact]
	public void TextHelpersParseAndSubstitute()
	{
		PackedVersion v = PackedVersion.Parse("4.19.2");
		// Major goes in the top byte and minor in the next: 4.19.2 is 0x04130002.
		Assert.Equal(4 << 24 | 19 << 16 | 2, v.Raw());
		Assert.Equal("4.19.2", v.ToString());
		// A zero third part prints as two parts.
		Assert.Equal("1.2", PackedVersion.FromInt(PackedVersion.Parse("1.2").Raw()).ToString());
		Assert.Throws<Exception>(() => PackedVersion.Parse("1"));

		string dir = Path.Combine(Path.GetTempPath(), "h3tok-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		try
		{
			string file = Path.Combine(dir, "main.d");
			// In this dependency-file syntax, a backslash escapes ":", " " and "#",
			// backslash-newline continues the line, quotes group words, and "$$" is a literal "$".
			File.WriteAllText(file, "main.o: c\\:/src/my\\ file.c \\\n  \"quoted name.h\" a\\#b $$HOME\n");
			Assert.Equal(new[] { "main.o:", "c:/src/my file.c", "quoted name.h", "a#b", "$HOME" }, TokenFileReader.ReadTokens(file));
		}
		finally
		{
			Directory.Delete(dir, true);
		}

		var vars = new Dictionary<string, string> { ["IDF_PATH"] = "/opt/idf", ["x.y"] = "1" };
		var missing = new HashSet<string>();
		// Unknown names stay as written and are collected in missing. Names may contain dots.
		Assert.Equal("/opt/idf/tools ${NOPE} 1", Substitution.Substitute("${IDF_PATH}/tools ${NOPE} ${x.y}", Substitution.DollarBraces, vars, missing));
		Assert.Equal(new[] { "NOPE" }, missing);
		// With "" as the fallback, an unknown name becomes empty, leaving both spaces around it.
		Assert.Equal("a  b", Substitution.Substitute("a %NOPE% b", Substitution.Percent, vars, null, ""));
		Assert.Equal("$(IDF_PATH)", Substitution.Substitute("$(IDF_PATH)", Substitution.Braces, vars));

		Match m = Regex.Match("CONFIG_FOO=y", @"=(\w)");
		// Only the captured group's text is replaced in the input.
		Assert.Equal("CONFIG_FOO=n", m.Groups[1].ReplaceGroup("CONFIG_FOO=y", "n"));
	}

	// Path rules of PathUtility, PathHelper, FilePathHelper and NormalizedPath.
	[Fact]
	public void PathsCombineNormalizeAndRelate()
	{
		Assert.Equal("a/b/c", PathUtility.Combine("a/b/", "c"));
		Assert.Equal(@"C:\x\y", PathUtility.Combine(@"C:\x", "y"));
		// A rooted second part replaces the first.
		Assert.Equal("/abs", PathUtility.Combine("a", "/abs"));
		Assert.Equal("/a/c/d", PathUtility.Normalize("/a/b/../c/./d"));
		Assert.Equal("b", PathUtility.Normalize("a/../b"));
		// Leading ".." that cannot collapse are kept.
		Assert.Equal("../../a", PathUtility.Normalize("../../a"));
		Assert.Equal("../lib/x.c", PathUtility.GetRelativePath("/src/app", "/src/lib/x.c"));
		Assert.Equal(".", PathUtility.GetRelativePath("/src", "/src/"));
		Assert.Equal(@"D:\b", PathUtility.GetRelativePath(@"C:\a", @"D:\b"));
		// Across drives the target comes back absolute by default, or null with None.
		Assert.Null(PathUtility.GetRelativePath(@"C:\a", @"D:\b", PathUtility.RelativePathOptions.None));
		Assert.True(PathUtility.IsSubPathOf("/src/lib/x.c", "/SRC", Permissions.ReadWrite));
		// A sub-path must start at a segment boundary, so "/srcx" is not under "/src".
		Assert.False(PathUtility.IsSubPathOf("/srcx", "/src", Permissions.ReadWrite));
		Assert.Equal("", PathUtility.GetExtension("dir.d/file"));
		// Both the folder's dot and every extension are ignored: "a/b.tar.gz" gives "b".
		Assert.Equal("b", PathUtility.GetBaseName("a/b.tar.gz"));

		Assert.Equal("../c/d.txt", PathHelper.GetRelativePath("/a/b", "/a/c/d.txt"));
		Assert.Equal("/a/c", PathHelper.CollapseDotSegments("/a/./b/../c"));
		Assert.Equal("../x", PathHelper.CollapseDotSegments("../x"));
		Assert.Equal("/", PathHelper.GetParentPath("/x"));
		Assert.Equal("dir.v1/file.o", PathHelper.ChangeExtension("dir.v1/file", ".o"));
		Assert.Equal("a/new.c", PathHelper.ReplaceFileName("a/old.c", "new.c"));

		string tmp = Path.GetTempPath();
		Assert.Equal(Path.Combine("..", "b", "c.txt"), FilePathHelper.ComputeRelativePath(Path.Combine(tmp, "a"), Path.Combine(tmp, "b", "c.txt")));
		// A relative target is returned unchanged.
		Assert.Equal("rel/x", FilePathHelper.ComputeRelativePath(tmp, "rel/x"));
		Assert.Equal("a_b_c_d(1)", FilePathHelper.SanitizeFileName("a b:c/d(1)"));
		// The default keeps parentheses, while Extended replaces them too.
		Assert.Equal("a_b_c_d_1_", FilePathHelper.SanitizeFileName("a b:c/d(1)", FilePathHelper.SanitizeOptions.Extended));
		Assert.Equal("x/y", FilePathHelper.StripBasePath("/Base", "/base/x/y"));
		// A path outside the base throws. The base itself is matched without regard to case.
		Assert.Throws<Exception>(() => FilePathHelper.StripBasePath("/other", "/base/x"));

		Assert.True(NormalizedPath.AreEqual("/a/b/../c", "/a/c"));
		// Rooted paths compare case-sensitively, relative ones ignore case. Hashing agrees, as the
		// set lookup below shows.
		Assert.False(NormalizedPath.AreEqual("/a/C", "/a/c"));
		Assert.True(NormalizedPath.AreEqual("rel/File.txt", "rel/FILE.TXT"));
		var set = new HashSet<NormalizedPath> { "rel/File.txt" };
		Assert.Contains(new NormalizedPath("rel/file.txt"), set);
		Assert.False(new NormalizedPath("").HasValue);
	}

	class Leaf : PathNode { }

	// VirtualFolder registers entries under paths, finds the deepest match and resolves conflicts.
	[Fact]
	public void VirtualFolderRegistersFindsAndMerges()
	{
		var root = new VirtualFolder();
		var leaf = root.RegisterVirtualEntry(@"a/b\c", new Leaf());
		Assert.Equal("a/b/c", leaf.ToPathString());
		Assert.Same(leaf, root.FindItemByPath<Leaf>("a/b/c/rest", out int matched));
		// The matched length counts the trailing slash: "a/b/c/" is 6.
		Assert.Equal("a/b/c/".Length, matched);
		Assert.Null(root.FindItemByPath<Leaf>("a/x", out _));
		// The count includes folders a and b as well as the leaf.
		Assert.Equal(3, root.AllItems.Count());

		Assert.Throws<Exception>(() => root.RegisterVirtualEntry("a/b/c", new Leaf()));
		// A leaf at a/b/c blocks creating a folder there.
		Assert.Throws<Exception>(() => root.GetOrCreateFolder("a").GetOrCreateFolder("b").GetOrCreateFolder("c"));
		var other = root.RegisterVirtualEntry("a/b/c", new Leaf(), VirtualFolder.ConflictPolicy.Overwrite);
		Assert.Same(other, root.FindItemByPath<Leaf>("a/b/c", out _));

		var b = root.GetOrCreateFolder("a").GetOrCreateFolder("b");
		Assert.Same(b, root.RegisterVirtualEntry("a/b", new VirtualFolder(), VirtualFolder.ConflictPolicy.ReuseFolder));
		// A folder of another kind takes over the existing folder's entries.
		var listed = root.RegisterVirtualEntry("a/b", new ListedVirtualFolder(true), VirtualFolder.ConflictPolicy.ReuseFolder);
		Assert.Same(listed, root.GetOrCreateFolder("a").GetItem("b"));
		Assert.Same(other, listed.GetItem("c"));
		Assert.Same(listed, other.Root);
		Assert.Equal(new IPathHolder[] { other }, listed.Entries);
		Assert.Empty(b.Entries);
	}

	// FileUtilities and TempFileSession in a temporary folder.
	[Fact]
	public void FileUtilitiesAndTempFileSessionWorkInAFolder()
	{
		string dir = Path.Combine(Path.GetTempPath(), "h16files-" + Guid.NewGuid().ToString("N"));
		string src = Path.Combine(dir, "src"), dst = Path.Combine(dir, "dst");
		Directory.CreateDirectory(Path.Combine(src, "sub"));
		Directory.CreateDirectory(dst);
		try
		{
			File.WriteAllText(Path.Combine(src, "a.c"), "a");
			File.WriteAllText(Path.Combine(src, "skip.o"), "o");
			File.WriteAllText(Path.Combine(src, "sub", "b.h"), "b");
			// The trailing slash on the target is accepted, and the filter keeps skip.o out.
			FileUtilities.CopyDirectoryContents(src, dst + "/", (f, isDir) => !f.EndsWith(".o"));
			Assert.Equal("b", File.ReadAllText(Path.Combine(dst, "sub", "b.h")));
			Assert.False(File.Exists(Path.Combine(dst, "skip.o")));
			Assert.Equal(new[] { Path.Combine(dst, "a.c") }, FileUtilities.ResolveWildcardPath(Path.Combine(dst, "*.c")));
			Assert.True(FileUtilities.DirectoryHasEntries(dst));

			var stamp = new DateTime(2020, 1, 1);
			File.SetLastWriteTime(Path.Combine(dst, "a.c"), stamp);
			FileUtilities.WriteTextIfChanged(Path.Combine(dst, "a.c"), "a");
			// Unchanged content leaves the file and its write time alone.
			Assert.Equal(stamp, FileUtilities.GetFileWriteTime(Path.Combine(dst, "a.c")));
			FileUtilities.WriteTextIfChanged(Path.Combine(dst, "a.c"), "changed");
			Assert.Equal("changed", File.ReadAllText(Path.Combine(dst, "a.c")));

			// Merge into an existing folder: files replace their namesakes, the source goes.
			FileUtilities.MoveDirectory(src, dst);
			Assert.False(Directory.Exists(src));
			Assert.Equal("a", File.ReadAllText(Path.Combine(dst, "a.c")));
			// The move brings along files the filtered copy skipped.
			Assert.True(File.Exists(Path.Combine(dst, "skip.o")));

			File.SetAttributes(Path.Combine(dst, "sub", "b.h"), FileAttributes.ReadOnly);
			string outside = Path.Combine(dir, "outside");
			Directory.CreateDirectory(outside);
			File.WriteAllText(Path.Combine(outside, "keep.c"), "k");
			Directory.CreateSymbolicLink(Path.Combine(dst, "link"), outside);
			// Read-only files are deleted too, and the symbolic link is removed without touching
			// its target.
			FileUtilities.DeleteWithBackup(dst, null);
			Assert.False(Directory.Exists(dst));
			Assert.True(File.Exists(Path.Combine(outside, "keep.c")));

			string temp = Path.Combine(dir, "session");
			using (var session = new TempFileSession())
			{
				session.ChangeDirectory(temp);
				var first = session.CreateTempFile("log", ".txt");
				var second = session.CreateTempFile("log", ".txt");
				Assert.Equal(Path.Combine(temp, "log.txt"), first.Name);
				// A clashing name gets a number before the extension.
				Assert.Equal(Path.Combine(temp, "log2.txt"), second.Name);
				first.Dispose();
				Assert.False(File.Exists(first.Name));
				Assert.True(File.Exists(Path.Combine(temp, TempFileSession.LockFileName)));
				// The lock file marks the live session folder, so cleaning leaves it and its files
				// in place.
				TempFileSession.CleanStaleDirectories(dir, "sess");
				Assert.True(File.Exists(second.Name));
			}
			// Disposing the session removes its folder.
			Assert.False(Directory.Exists(temp));
		}
		finally
		{
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}
	}

	// Key chords, command lines and enum names.
	[Fact]
	public void KeyChordsCommandLinesAndEnumNamesParse()
	{
		var chord = KeyChord.Parse("ctrl+Shift+F5");
		Assert.Equal(Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers.Control | Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers.Shift, chord.Modifiers);
		Assert.Equal(Dravidor.ObjectSystem.Keyboard.PortableKeyCode.F5, chord.Key);
		// Modifier names ignore case, and the label uses canonical casing.
		Assert.Equal("Ctrl+Shift+F5", chord.Label);
		Assert.Equal(chord, KeyChord.Parse(chord.ToString()));
		Assert.False(KeyChord.Parse("Ctrl+Nope").HasKey);
		Assert.Null(KeyChord.Parse(null).Label);

		var parser = new CommandLineParser(new[] { "--out", "dir", "/v", "file1", "--pair", "a", "b", "file2", "--flag" }, true);
		// Switch names match without their dashes and regardless of case.
		Assert.True(parser.HasSwitch("-out", out string outDir));
		Assert.Equal("dir", outDir);
		Assert.True(parser.HasSwitch("V"));
		Assert.True(parser.HasSwitch("pair", out string p1, out string p2));
		Assert.Equal(("a", "b"), (p1, p2));
		// A value-taking switch with no following value reports false.
		Assert.False(parser.HasSwitch("flag", out string _));
		Assert.False(parser.HasSwitch("missing"));
		// Arguments consumed as switch values are not positional.
		Assert.Equal(new[] { "file1", "file2" }, parser.GetPositionalArguments());
		// With false, "/v" is not read as a switch.
		Assert.Equal(new[] { "/v" }, new CommandLineParser(new[] { "/v" }, false).GetPositionalArguments());

		Assert.Equal(Dravidor.ObjectSystem.Keyboard.PortableKeyCode.F5, EnumParser<Dravidor.ObjectSystem.Keyboard.PortableKeyCode>.ParseOrNull("F5"));
		// ParseOrNull is case-sensitive; the nested parser ignores case.
		Assert.Null(EnumParser<Dravidor.ObjectSystem.Keyboard.PortableKeyCode>.ParseOrNull("f5"));
		Assert.Equal(Dravidor.ObjectSystem.Keyboard.PortableKeyCode.F5, EnumParser<Dravidor.ObjectSystem.Keyboard.PortableKeyCode>.CaseInsensitiveEnumParser.ParseOrNullIgnoreCase("f5"));
	}
}
