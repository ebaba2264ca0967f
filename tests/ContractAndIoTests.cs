using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class ContractAndIoTests
{
	// Job 5: a record written with BinaryStreamWriter and BufferWriter reads back through BinaryStreamReader,
	// BufferReader, StringTable, BinaryBlockReader and the LEB128 readers.
	static readonly byte[] Leb = { 0xD4, 0x7D, 0xE5, 0x8E, 0x26 }; // -300 (signed), 624485

	[Fact]
	public void BinaryRecordRoundTripsThroughAllReaders()
	{
		var strings = new StringTable(System.Text.Encoding.UTF8.GetBytes("\0main\0app.c\0"));

		var fixedPart = new BufferWriter(12);
		fixedPart.WriteInt32(1);
		fixedPart.WriteUInt64(0x8000_1234UL);

		var ms = new MemoryStream();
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
			Assert.Equal(-300, BinaryStreamReader.ReadSignedLeb128(ms));
			Assert.Equal(624485UL, BinaryStreamReader.ReadUnsignedLeb128(ms));
			Assert.Equal("app.c", strings.GetString(r.ReadInt32()));
		}

		int lebAt = 12 + 4 + System.Text.Encoding.UTF8.GetByteCount("ünï") + 2;
		var block = new BinaryBlockReader(ms.ToArray(), lebAt);
		Assert.Equal(-300, block.ReadVarint32());
		Assert.Equal(624485, block.ReadVarint(false));
		var buf = new BufferReader(ms.ToArray(), lebAt);
		Assert.Equal(-300, buf.ReadLeb128(true));
		Assert.Equal(624485, buf.ReadLeb128(true));
		int index = lebAt;
		Assert.Equal(-300, BinaryStreamReader.ReadSignedLeb128(ms.ToArray(), ref index));
		Assert.Equal(lebAt + 2, index);
	}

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
		if (value >= 0)
			Assert.Equal(value, new BufferReader(data).ReadLeb128(false));
	}

	[Fact]
	public void TruncatedBinaryDataIsReported()
	{
		int index = 0;
		Assert.Throws<Leb128TooLongException>(() => BinaryStreamReader.ReadSignedLeb128(new byte[] { 0x80, 0x80 }, ref index));
		Assert.Throws<IOException>(() => BinaryStreamReader.ReadSignedLeb128(new MemoryStream(new byte[] { 0xFF })));
		Assert.Throws<Leb128TooLongException>(() => BinaryStreamReader.ReadUnsignedLeb128(new MemoryStream(new byte[] { 0x80 })));
		var block = new BinaryBlockReader(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 3) { BlockName = "hdr" };
		Assert.Equal(3, block.Remaining);
		var e = Assert.Throws<Exception>(() => block.ReadInt32());
		Assert.Equal("hdr corrupt at offset 0", e.Message);
		Assert.Throws<Exception>(() => new BinaryStreamReader(new MemoryStream(new byte[3]), true).ReadInt32());
		Assert.Throws<InvalidOperationException>(() => new BufferWriter(8).GetBufferChecked());
		Assert.Throws<IndexOutOfRangeException>(() => new BufferReader(new byte[2], 3));
		Assert.Throws<Exception>(() => new BufferReader(new byte[] { 0x41, 0x42 }).ReadNullTerminatedString());
	}

	[Fact]
	public void StringTableBoundsAndUnterminatedTail()
	{
		var table = new StringTable(new byte[] { 0, (byte)'a', (byte)'b', 0, (byte)'c' });
		Assert.Equal("", table.GetString(0));
		Assert.Equal("b", table.GetString(2));
		Assert.Equal("c", table.GetString(4));
		Assert.Null(table.GetString(5));
		Assert.Null(table.GetString(-1));
	}

	// Job 6 (the part in the build): glob filters and slash-insensitive path comparison.
	[Fact]
	public void GlobFiltersMatchPathsAndComparerIgnoresSlashKind()
	{
		GlobFilter filter = GlobPatterns.ParseGlobFilter("-\"*.c;src/?.h\"", true);
		Assert.False(filter.IsInclude);
		Assert.Matches(filter.Pattern, "MAIN.C");
		Assert.Matches(filter.Pattern, "src/x.h");
		Assert.DoesNotMatch(filter.Pattern, "src/xy.h");
		Assert.DoesNotMatch(filter.Pattern, "main.cpp");
		Assert.False(GlobPatterns.ParseGlobFilter("-").HasPattern);
		Regex last = GlobPatterns.GlobToRegex("*.o", false, true);
		Assert.Matches(last, "build/obj/a.o");
		Assert.DoesNotMatch(GlobPatterns.GlobToRegex("a+b(1).txt"), "aab1.txt");
		Assert.Matches(GlobPatterns.GlobToRegex("a+b(1).txt"), "a+b(1).txt");

		var set = new HashSet<string>(SlashNormalizingComparer.CaseInsensitive) { @"C:\Src\Main.c" };
		Assert.Contains("c:/src/main.C", set);
		Assert.Equal(0, SlashNormalizingComparer.CultureSensitive.Compare(@"a\b", "a/b"));
		Assert.NotEqual(0, SlashNormalizingComparer.CultureSensitive.Compare(@"a\B", "a/b"));
	}

	// Job 7 (the part in the build): versions, token files, macro substitution and group replacement.
	[Fact]
	public void TextHelpersParseAndSubstitute()
	{
		PackedVersion v = PackedVersion.Parse("4.19.2");
		Assert.Equal(4 << 24 | 19 << 16 | 2, v.Raw());
		Assert.Equal("4.19.2", v.ToString());
		Assert.Equal("1.2", PackedVersion.FromInt(PackedVersion.Parse("1.2").Raw()).ToString());
		Assert.Throws<Exception>(() => PackedVersion.Parse("1"));

		string dir = Path.Combine(Path.GetTempPath(), "h3tok-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		try
		{
			string file = Path.Combine(dir, "main.d");
			File.WriteAllText(file, "main.o: c\\:/src/my\\ file.c \\\n  \"quoted name.h\" a\\#b $$HOME\n");
			Assert.Equal(new[] { "main.o:", "c:/src/my file.c", "quoted name.h", "a#b", "$HOME" }, TokenFileReader.ReadTokens(file));
		}
		finally
		{
			Directory.Delete(dir, true);
		}

		var vars = new Dictionary<string, string> { ["IDF_PATH"] = "/opt/idf", ["x.y"] = "1" };
		var missing = new HashSet<string>();
		Assert.Equal("/opt/idf/tools ${NOPE} 1", Substitution.Substitute("${IDF_PATH}/tools ${NOPE} ${x.y}", Substitution.DollarBraces, vars, missing));
		Assert.Equal(new[] { "NOPE" }, missing);
		Assert.Equal("a  b", Substitution.Substitute("a %NOPE% b", Substitution.Percent, vars, null, ""));
		Assert.Equal("$(IDF_PATH)", Substitution.Substitute("$(IDF_PATH)", Substitution.Braces, vars));

		Match m = Regex.Match("CONFIG_FOO=y", @"=(\w)");
		Assert.Equal("CONFIG_FOO=n", m.Groups[1].ReplaceGroup("CONFIG_FOO=y", "n"));
	}
}
