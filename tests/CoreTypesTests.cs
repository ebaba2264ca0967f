using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.WPF.Controls.Specialized;
using MeldeTia.Collections;
using MeldeTia.Text;
using Xunit;

public class CoreTypesTests
{
    enum Mark { None, Hit }

    /// <summary>
    /// Drops empty blocks and brackets every block whose type is not zero, so a highlight reads as
    /// "plain|[hit]".
    /// </summary>
    static string Show(ColoredTextBlockCollection c) =>
        c == null ? null : string.Join("|", c.Blocks.Where(b => b.Text.Length > 0).Select(b => b.Type == 0 ? b.Text : "[" + b.Text + "]"));

    // The filter syntax ^ (starts), $ (ends), ; (or), - (excludes), matched and highlighted.
    [Fact]
    public void FilterSyntaxMatchesAndHighlights()
    {
        // ^ab must start the text, cd$ must end it, and -x excludes any text containing x.
        var m = MatchingFilterBase.CreateMatcher("^ab;cd$;-x");
        Assert.True(m.IsMatch("ABzz"));
        Assert.True(m.IsMatch("zzcd"));
        // "zabz" neither starts with ab nor ends with cd.
        Assert.False(m.IsMatch("zabz"));
        // The exclusion wins even though "abx" starts with ab.
        Assert.False(m.IsMatch("abx"));
        // Each alternative is highlighted where it hits, and the "-" between them stays plain.
        Assert.Equal("[ab]|-|[cd]", Show(m.Highlight("ab-cd", typeof(Mark), (int)Mark.Hit)));
        Assert.Null(m.Highlight("abx", typeof(Mark), (int)Mark.Hit));

        var plain = MatchingFilterBase.CreateMatcher("ab");
        // Every occurrence is highlighted, case-insensitively, and keeps its original case.
        Assert.Equal("x|[Ab]|y|[ab]", Show(plain.Highlight("xAbyab", typeof(Mark), (int)Mark.Hit)));
        // An empty filter produces no matcher, and callers treat null as "match all".
        Assert.Null(MatchingFilterBase.CreateMatcher(""));
    }

    [Fact]
    public void ExclusionOnlyFilterKeepsTheOtherItems()
    {
        // An exclusion-only filter passes everything without x, and the comparison ignores case.
        var m = MatchingFilterBase.CreateMatcher("-x");
        Assert.True(m.IsMatch("abc"));
        Assert.False(m.IsMatch("aXb"));
    }

    [Fact]
    public void FilterableCollectionAppliesTextFilterAndPredicate()
    {
        var c = new FilterableCollection<string, object>((s, m) => m.IsMatch(s));
        c.SetSource(new[] { "beta", "alpha", "bravo" });
        Assert.Equal(3, c.FilteredItems.Length);
        c.TextFilter = "^b";
        Assert.Equal(new object[] { "beta", "bravo" }, c.FilteredItems);
        c.Filter = s => s.Length > 4;
        // The predicate and the text filter must both pass, and source order is kept.
        Assert.Equal(new object[] { "bravo" }, c.FilteredItems);
        c.TextFilter = null;
        c.Sort(string.CompareOrdinal);
        // Clearing the text brings alpha back, but the predicate still drops "beta" (length 4).
        Assert.Equal(new object[] { "alpha", "bravo" }, c.FilteredItems);
    }

    [Fact]
    public void TextFilter2FocusesOnMatchingText()
    {
        var f = new TextFilter2();
        int changes = 0;
        f.FilterChanged += (s, e) => changes++;
        var names = new List<string>();
        f.PropertyChanged += (s, e) => names.Add(e.PropertyName);
        f.FilterText = "ab";
        // Setting the text raises PropertyChanged for FilterText only.
        Assert.Equal(new[] { "FilterText" }, names);
        Assert.True(f.Matches("xABy"));
        Assert.False(f.Matches("xy"));
        f.Clear();
        Assert.True(f.IsEmpty);
        Assert.True(f.Matches("xy"));
        // Two changes: one for setting the text and one for Clear.
        Assert.Equal(2, changes);
    }

    // Collections.
    [Fact]
    public void CompactArrayCacheCreatesOnceAndGrows()
    {
        var cache = new CompactArrayCache<string>(2, 1, 3);
        int created = 0;
        Assert.Equal("v5", cache.GetOrCreate(5, i => { created++; return "v" + i; }));
        Assert.Equal("v5", cache.GetOrCreate(5, i => { created++; return "again"; }));
        Assert.Equal(1, created);
        // Length is the highest index set plus one (5 + 1). The slots below it stay null until
        // created.
        Assert.Equal(6, cache.Length);
        Assert.Null(cache.TryGet(3));
        // Reading past Length returns null instead of throwing.
        Assert.Null(cache.TryGet(100));
        Assert.Equal(new string[] { null, null, null, null, null, "v5" }, cache.ToArray());

        var bytes = new CompactArray<byte>(1, 1, 2);
        // Little-endian, so the bytes are 78 56 34 12.
        bytes.WriteInt32(0x12345678);
        // Offset 1 and count 2 append 8 and 7, which makes 4 + 2 = 6 bytes.
        bytes.AddRange(new byte[] { 9, 8, 7 }, 1, 2);
        Assert.Equal(6, bytes.Length);
        Assert.Equal(0x12345678, bytes.ReadInt32At(0));
        // Overwrites bytes 2 to 5 with FF and leaves 78 56 at the front.
        bytes.SetInt32At(2, -1);
        Assert.Equal(new byte[] { 0x78, 0x56, 0xFF, 0xFF, 0xFF, 0xFF }, bytes.GetUnderlyingBuffer().Take(bytes.Length));
        // The increment writes back into the array: 0x78 + 1 = 0x79.
        bytes[0]++;
        Assert.Equal(0x79, bytes[0]);
        // The buffer may be larger than Length, but an index equal to Length still throws.
        Assert.Throws<IndexOutOfRangeException>(() => bytes[6]);
        bytes.ClearPreservingInternalBuffer();
        Assert.Equal(0, bytes.Length);
        Assert.Empty(bytes);
    }

    /// <summary>
    /// A flat list the segmented list can write into. RemoveItems removes each given item by
    /// equality.
    /// </summary>
    class FlatList : List<object>, MeldeTia.Collections.IReadOnlyList<object>
    {
        public void RemoveItems<T1>(IEnumerable<T1> removedItems)
        {
            foreach (var item in removedItems)
                Remove(item);
        }
    }

    [Fact]
    public void SegmentedListKeepsBandsInOrder()
    {
        var flat = new FlatList();
        var list = new SegmentedList<object>(flat, true);
        var numbers = list.CreateBand<object>();
        var words = list.CreateBand<object>();
        words.AddItems(new object[] { "a", "b" });
        numbers.AddItems(new object[] { 1, 2, 3 });
        // Bands sit in the order they were created, whatever order they are filled in.
        Assert.Equal(new object[] { 1, 2, 3, "a", "b" }, flat);
        numbers.RemoveWhere(o => (int)o == 2);
        Assert.Equal(new object[] { 1, 3, "a", "b" }, flat);
        // The words band starts after the two numbers left in front of it.
        Assert.Equal(2, words.GetOffset());
        Assert.Equal(new object[] { "a", "b" }, words.ToArray());
        numbers.ClearItems();
        Assert.Equal(new object[] { "a", "b" }, flat);
    }

    [Fact]
    public void RangeSetsMergeNeighbours()
    {
        var set = new RangeSet<char>();
        set.SetRanges(new[] { 1, 2, 3, 5 }.Select(k => new KeyValuePair<int, char>(k, 'a')));
        set.SetValue(2, 'b');
        Assert.Equal("1+1a 2+1b 3+1a 5+1a", string.Join(" ", set.GetRanges().Select(r => $"{r.Start}+{r.Length}{r.Value}")));
        set.ReplaceSegment(0, 0, new[] { 'a' });
        // Inserting one 'a' at 0 shifts every later range up by one, so 1..5 become 2..6.
        Assert.Equal("0+1a 2+1a 3+1b 4+1a 6+1a", string.Join(" ", set.GetRanges().Select(r => $"{r.Start}+{r.Length}{r.Value}")));

        // Runs of consecutive values become ranges with an exclusive end: 0,1 gives 0..2.
        Assert.Equal(new[] { "0..2", "5..7" }, IntRangeSet.ToRanges(new[] { 0, 1, 5, 6 }).Select(r => r.ToString()));
        var ints = new IntRangeSet();
        ints.Add(4, 6);
        ints.Add(0, 2);
        // Only the range starting at 0 counts, so [0,2) gives 2 and [4,6) is ignored.
        Assert.Equal(2, ints.LeadingRangeLength);
        ints.Add(2, 4);
        // [2,4) joins [0,2) and [4,6) into [0,6), so the length is 6.
        Assert.Equal(6, ints.LeadingRangeLength);
    }

    [Fact]
    public void BitSetsDictionaryAndBoundedQueue()
    {
        var bits = new BitSet2(70, false);
        bits[65] = true;
        Assert.True(bits[65]);
        Assert.False(bits[64]);
        Assert.Throws<IndexOutOfRangeException>(() => bits[70]);
        var mask = new ByteBitMask(10, true);
        mask[3] = false;
        // Bits run from the least significant end, so clearing bit 3 of 0xFF leaves 0xF7.
        Assert.Equal(0xF7, mask.GetBytes()[0]);
        Assert.True(mask[9]);
        var pattern = Enumerable.Range(0, 130).Select(i => i % 3 == 0).ToArray();
        var packed = new BitSetStruct(pattern);
        // 129 is a multiple of 3, so the last bit is set. An index past the end gives null.
        Assert.Equal(pattern, packed.EnumerateBits());
        Assert.True(packed[129]);
        Assert.Null(packed.TryGetBit(400));

        var dict = new OrderedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        dict["b"] = 1;
        dict["a"] = 2;
        dict["B"] = 3;
        // Under the case-insensitive comparer, "B" overwrites "b" in its first position, which
        // gives values 3,2.
        Assert.Equal(new[] { 3, 2 }, dict.Values);
        Assert.Equal(2, dict.Count);

        using (var queue = new BoundedBlockingQueue<string>(2))
        {
            queue.Enqueue("x");
            queue.Enqueue("y");
            // The queue already holds its capacity of 2, so this item is dropped without blocking.
            queue.EnqueueIfCapacity("dropped");
            Assert.Equal("x", queue.Dequeue());
            Assert.Equal("y", queue.Dequeue());
            // Dequeue with a timeout returns null when nothing arrives.
            Assert.Null(queue.Dequeue(10));
            queue.EnqueueIfCapacity("z");
            queue.CompleteAdding();
            // Items queued before CompleteAdding are still handed out, and only then is the queue
            // completed.
            Assert.Equal("z", queue.Dequeue());
            Assert.Null(queue.Dequeue(10));
            Assert.True(queue.IsCompleted);
            queue.Shutdown();
            // After Shutdown, Enqueue throws instead of blocking or dropping.
            Assert.Throws<QueueShutdownException>(() => queue.Enqueue("late"));
        }
    }

    // Document identity: paths are dictionary keys; local paths compare case-insensitively, target paths exactly.
    [Fact]
    public void DocumentPathsAsKeys()
    {
        var seen = new Dictionary<ZalmeZa.Documents.DocumentPath, int>();
        seen[new ZalmeZa.Documents.DocumentPath(@"C:\Work\a.c")] = 1;
        Assert.True(seen.ContainsKey(new ZalmeZa.Documents.DocumentPath(@"c:\work\A.C")));
        Assert.NotEqual(new ZalmeZa.Documents.DocumentPath("/src/a.c", "board"), new ZalmeZa.Documents.DocumentPath("/src/A.c", "board"));
        // The target ID is part of the identity, so the same text with no target is a different
        // path.
        Assert.NotEqual(new ZalmeZa.Documents.DocumentPath("/src/a.c", "board"), new ZalmeZa.Documents.DocumentPath("/src/a.c"));

        var virtualPath = VirtualPaths.CreateVirtualPath("scratch", "/base");
        Assert.Equal("virtual:scratch", virtualPath.TargetID);
        // FileName is the last component without the leading slash.
        Assert.Equal("base", virtualPath.FileName);
        Assert.False(default(ZalmeZa.Documents.DocumentPath).IsValid);
        Assert.Equal("a.c", new ZalmeZa.Documents.DocumentPath(@"C:\Work\a.c").FileName);

        var remote = new ZalmeZa.Documents.DocumentPath("/home/pi", "board", null);
        Assert.Equal(new ZalmeZa.Documents.DocumentPath("/home/pi/src", "board", null), remote.CombineWithComponent("src"));
        // An absolute component replaces the path instead of being appended.
        Assert.Equal("/etc", remote.CombineWithComponent("/etc").FullPath);
        Assert.Equal(new ZalmeZa.Documents.DocumentPath("/home", "board", null), remote.Parent());
        Assert.Equal("/", remote.Parent().Parent().FullPath);
        // The root has no parent, and asking for one gives an invalid path.
        Assert.False(remote.Parent().Parent().Parent().IsValid);
        var local = new ZalmeZa.Documents.DocumentPath(@"C:\Work");
        Assert.Equal(@"C:\Work\src", local.CombineWithComponent("src").ToString());
        Assert.Equal(@"C:\", local.Parent().FullPath);
        // A drive root likewise has no valid parent.
        Assert.False(local.Parent().Parent().IsValid);
    }

    [Fact]
    public void PayloadReaderDecodesFieldsAndStopsAtTheEnd()
    {
        // The count of 12 leaves the final byte 9 outside the reader.
        var r = new PayloadReader(new byte[] { 0xE5, 0x8E, 0x26, 0x7F, 0x80, 0x7F, 0x34, 0x12, 0xFF, 0xFF, 0xFF, 0xFF, 9 }, 0, 12);
        // Unsigned LEB128: 0x65 + (0x0E << 7) + (0x26 << 14) = 624485.
        Assert.Equal(624485UL, r.ReadUnsignedVarInt());
        // 0x7F has its sign bit (0x40) set, so it sign-extends to -1.
        Assert.Equal(-1L, r.ReadSignedVarInt());
        // 0x00 + (0x7F << 7) = 0x3F80, and sign-extending from 14 bits gives -128.
        Assert.Equal(-128L, r.ReadSignedVarInt());
        Assert.Equal(0x1234, r.ReadUInt16());
        Assert.Equal(-1, r.ReadInt32());
        // Every byte in range is consumed, so the next read throws even though the array holds one
        // more byte.
        Assert.Equal(0, r.Remaining);
        Assert.Throws<System.IO.EndOfStreamException>(() => r.ReadByte());
    }

    [Fact]
    public void EnvironmentRecordsParseAndCompare()
    {
        var record = ZalmeZa.Commands.ModifiedEnvirionment.Record.FromString(" PATH = %PATH%;C:\\bin ");
        Assert.Equal("PATH", record.VariableName);
        Assert.Equal("%PATH%;C:\\bin", record.Value);
        // Without "=", the value is empty and not null.
        Assert.Equal("", ZalmeZa.Commands.ModifiedEnvirionment.Record.FromString("FLAG").Value);

        var a = new ZalmeZa.Commands.NamedEnvironment { Name = "a" };
        var b = new ZalmeZa.Commands.NamedEnvironment { Name = "b" };
        a.Records.Add(record);
        b.Records.Add(ZalmeZa.Commands.ModifiedEnvirionment.Record.FromString(record.ToString()));
        // ToString and FromString round-trip a record.
        Assert.Equal(a.ToMultiLineString(), b.ToMultiLineString());

        var git = new BatchCommand("\"C:\\Program Files\\git.exe\" status", new ZalmeZa.Documents.DocumentPath("/repo"), a);
        // With false, everything after the quoted executable is replaced. With true, the new text
        // is appended.
        Assert.Equal("\"C:\\Program Files\\git.exe\" clone x", git.WithArguments("clone x", false).CommandLine);
        Assert.Equal("\"C:\\Program Files\\git.exe\" status -s", git.WithArguments("-s", true).CommandLine);
        // The derived command shares the same environment object.
        Assert.Same(a, git.WithArguments("-s", true).Environment);
    }
}
