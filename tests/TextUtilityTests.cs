/*
 * Tests string helpers: command-line splitting, key/value splitting, natural ordering of embedded
 * numbers, mapping between UTF-8 byte offsets and UTF-16 char offsets, joining lines across
 * partial reads, and stripping terminal escape sequences.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

public class TextUtilityTests
{
	[Fact]
	public void StringToolsSplitsAndSubstitutes()
	{
		// The double space produces no empty argument, and the quoted argument keeps its quotes.
		Assert.Equal(new[] { "gcc", "-o", "\"a b\"", "x.c" }, StringTools.SplitCommandLine("gcc  -o \"a b\" x.c"));
		Assert.Equal("c", StringTools.SubstringAfterLast("a/b/c", '/'));
		Assert.Equal("a", StringTools.SubstringBeforeFirst("a/b/c", '/'));
		// Only the first '=' splits, and both sides are trimmed.
		Assert.Equal(new KeyValuePair<string, string>("KEY", "v=1"), StringTools.SplitKeyValueTrimmed(" KEY = v=1", '='));
		Assert.Equal("25 us", StringTools.FormatDuration(25000, 1));
	}

	[Fact]
	public void NaturalComparerOrdersNumbersByValue()
	{
		// With true, case is ignored, so A1 comes first, and digits compare by value, so a2
		// precedes a10.
		var sorted = new[] { "a10", "a2", "A1", "b" }.OrderBy(s => s, new NaturalStringComparer(true)).ToArray();
		Assert.Equal(new[] { "A1", "a2", "a10", "b" }, sorted);
		// Without the flag, case counts, and b2 sorts before B2.
		var exact = new[] { "B2", "b2", "a10", "a2" }.OrderBy(s => s, new NaturalStringComparer()).ToArray();
		Assert.Equal(new[] { "a2", "a10", "b2", "B2" }, exact);
	}

	[Fact]
	public void Utf8UtilitiesMapByteOffsetsToCharOffsets()
	{
		// U+1F600 is 4 bytes and two chars (a surrogate pair); 17 is the end of the buffer.
		byte[] buf = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("aé€b\nx\U0001F600y")).ToArray();
		// Byte 3 follows the BOM and maps to char 0. é and € take 2 and 3 bytes but one char each,
		// and the emoji at byte 12 takes chars 6 and 7, so y at byte 16 maps to 8.
		int[] offsets = { 3, 4, 6, 9, 11, 16, 17 };
		Utf8Utilities.ShiftOffsetsDown(buf, offsets);
		Assert.Equal(new[] { 0, 1, 2, 3, 5, 8, 9 }, offsets);
		Utf8Utilities.ShiftOffsetsUp(buf, offsets);
		Assert.Equal(new[] { 3, 4, 6, 9, 11, 16, 17 }, offsets);
		Assert.Equal(3, Utf8Utilities.GetUtf8SequenceLength(0xE2));
	}

	[Fact]
	public void LineReaderJoinsCharacterSplitAcrossReads()
	{
		var reader = new LineReader();
		byte[] data = Encoding.UTF8.GetBytes("r\u00e9sum\u00e9\r\nnext\n");
		// The first read ends inside the two bytes of é, so the reader must keep that byte until
		// the next Feed.
		var lines = reader.Feed(data, 0, 2).Concat(reader.Feed(data, 2, data.Length - 2)).ToList();
		Assert.Equal(new[] { "r\u00e9sum\u00e9", "next" }, lines);
		// A lone \r also ends a line, so \r\r gives an empty line between a and b.
		Assert.Equal(new[] { "a", "", "b" }, new LineReader().Feed(Encoding.UTF8.GetBytes("a\r\rb\n"), 0, 5));
	}

	[Fact]
	public void EscapeSequencesAreStripped()
	{
		// A CSI colour sequence and an OSC title sequence ended by BEL are both removed along with
		// their payloads.
		Assert.Equal("red plain", EscapeSequenceParser.RemoveEscapeSequences("\x1b[1;31mred\x1b[0m \x1b]0;title\x07plain"));
	}
}
