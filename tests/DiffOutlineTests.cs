using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

public class DiffOutlineTests
{
	// Applies edits given last-to-first (as TextDiff.Diff returns them) to a text.
	static string Apply(string text, IEnumerable<TextEdit2> edits)
	{
		foreach (var edit in edits)
		{
			// Offsets come from the text as edited so far. Going last to first keeps the positions
			// of the edits still to come valid.
			int start = Offset(text, edit.Range.Start), end = Offset(text, edit.Range.End);
			text = text.Substring(0, start) + edit.NewText + text.Substring(end);
		}
		return text;
	}

	/// <summary>
	/// Converts a line and character to a string offset. Lines are counted by '\n' only, so in CRLF
	/// text the '\r' is the last character of its line.
	/// </summary>
	static int Offset(string text, SourceCoordinates pos)
	{
		int offset = 0;
		for (int line = 0; line < pos.Line; line++)
			offset = text.IndexOf('\n', offset) + 1;
		return offset + pos.CharOffset;
	}

	[Fact]
	public void TextDiffTurnsOldTextIntoNew()
	{
		const string oldText = "int a;\nint b = 1;\nint c;\nvoid f() {}\n";
		const string newText = "int a;\nint b = 2;\nint c;\nint d;\nvoid f() {}\n";
		var edits = TextDiff.Diff(oldText, newText, AccessMask.None);
		Assert.Equal(newText, Apply(oldText, edits));

		var diff = new TextDiff(oldText, newText);
		var change = Assert.Single(diff.Blocks.OfType<TextDiff.ChangeBlock>());
		Assert.Equal(1, change.OldLine);
		Assert.Equal(TextRange2.FromLine(1, 8, 9), Assert.Single(change.Edits).Left);
		var inserted = Assert.Single(diff.Blocks.OfType<TextDiff.UnchangedBlock>()).Block;
		Assert.Equal((3, 0, 3, 1), (inserted.StartA, inserted.CountA, inserted.StartB, inserted.CountB));
		// A new line is paired with the old line it shares the most tokens with, not the last one it shares any with.
		var paired = new TextDiff("int x = foo(baz);\nbar);\nreturn y;\n", "int x = foo(bar);\nreturn z;\n");
		Assert.Equal(new[] { 0, 2 }, paired.Blocks.OfType<TextDiff.ChangeBlock>().Select(c => c.OldLine));

		// Re-indenting is an edit before any text of the line: skipped when blanks are ignored.
		var reindented = new TextDiff("    x = 1;\n", "\tx = 2;\n");
		Assert.Equal(2, reindented.EnumerateEdits(false).Count());
		var kept = Assert.Single(reindented.EnumerateEdits(true));
		// In "\tx = 2;" the tab is one character, so '2' spans 5 to 6.
		Assert.Equal(TextRange2.FromLine(0, 5, 6), kept.Right);
		Assert.Equal("1", kept.Capture().NewText);
	}

	[Fact]
	public void LineEndingChangesAreEditsUnlessWhitespaceIsIgnored()
	{
		const string crlf = "a\r\nb\r\n", lf = "a\nb\n";
		Assert.Equal(lf, Apply(crlf, TextDiff.Diff(crlf, lf, AccessMask.None)));
		Assert.Empty(TextDiff.Diff(crlf, lf, AccessMask.Read));
		Assert.Equal("a\r\nx\r\nb\r\n", Apply(crlf, TextDiff.Diff(crlf, "a\r\nx\r\nb\r\n", AccessMask.None)));
	}

	[Fact]
	public void DiffUtilsBuildCoalesceRebaseTokenize()
	{
		// Tokens split at case changes, '_', digits and each punctuation mark; a space is a token
		// too.
		Assert.Equal(new[] { "foo", "Bar", " ", "baz", "_", "1", "(", ")" }, DiffUtils.Tokenize("fooBar baz_1()").Select(t => t.Text));

		var a = LineDocument.Create("a\nb\nc", true);
		var b = LineDocument.Create("a\nX\nY\nc", true);
		// Hunk (1,1,1,2) means old line "b" becomes new lines "X" and "Y".
		var edit = DiffUtils.BuildEdit(new SequenceDiff.DiffHunk(1, 1, 1, 2), a, b, true);
		Assert.Equal("a\nX\nY\nc", Apply(a.Text, new[] { edit }));
		// An insertion after the last line of a text with no final newline has to bring the line
		// break before "d".
		var atEnd = DiffUtils.BuildEdit(new SequenceDiff.DiffHunk(3, 0, 3, 1), LineDocument.Create("a\nb\nc", true), LineDocument.Create("a\nb\nc\nd", true), true);
		Assert.Equal("a\nb\nc\nd", Apply("a\nb\nc", new[] { atEnd }));

		var merged = DiffUtils.Coalesce(new[] { new SequenceDiff.DiffHunk(0, 1, 0, 1), new SequenceDiff.DiffHunk(1, 1, 1, 2), new SequenceDiff.DiffHunk(5, 1, 6, 0) }).ToArray();
		// Touching hunks merge by summing counts: 1+1 = 2 old lines and 1+2 = 3 new ones.
		// (5,1,6,0) is apart and stays.
		Assert.Equal(new[] { (0, 2, 0, 3), (5, 1, 6, 0) }, merged.Select(h => (h.StartA, h.CountA, h.StartB, h.CountB)));
		// Hunks out of order throw.
		Assert.Throws<Exception>(() => DiffUtils.Coalesce(new[] { new SequenceDiff.DiffHunk(2, 1, 2, 1), new SequenceDiff.DiffHunk(1, 1, 1, 1) }).ToArray());

		// Token hunk "bar" -> "quux" rebased to characters of the two lines.
		var ta = DiffUtils.Tokenize("foo bar;").ToArray();
		var tb = DiffUtils.Tokenize("foo quux;").ToArray();
		// The tokens are "foo", " ", "bar", ";". Hunk 2 is "bar" at characters 4 to 7, "quux"
		// takes 4, and 8 and 9 are the two line lengths.
		var chars = DiffUtils.Rebase(new SequenceDiff.DiffHunk(2, 1, 2, 1), ta, tb, 8, 9);
		Assert.Equal((4, 3, 4, 4), (chars.StartA, chars.CountA, chars.StartB, chars.CountB));
	}

	[Fact]
	public void SequenceDiffFindsTheChangedRuns()
	{
		var hunks = SequenceDiff.Compute(new[] { "a", "b", "c", "d" }, new[] { "a", "x", "c", "d", "e" }, StringComparer.Ordinal).ToArray();
		// (4,0,4,1) is the "e" appended after the last old line.
		Assert.Equal(new[] { (1, 1, 1, 1), (4, 0, 4, 1) }, hunks.Select(h => (h.StartA, h.CountA, h.StartB, h.CountB)));
		Assert.Empty(SequenceDiff.Compute(new[] { "a" }, new[] { "A" }, StringComparer.OrdinalIgnoreCase));
		// A big file with a line changed near each end: two one-line hunks.
		var big = Enumerable.Range(0, 9000).Select(i => "line " + i).ToArray();
		var edited = big.Select((line, i) => i == 1 || i == 8998 ? "changed" : line).ToArray();
		Assert.Equal(new[] { (1, 1, 1, 1), (8998, 1, 8998, 1) }, SequenceDiff.Compute(big, edited, StringComparer.Ordinal).Select(h => (h.StartA, h.CountA, h.StartB, h.CountB)));

		var segments = HunkMatcher.ReconstructEdits(new SequenceDiff.DiffHunk(10, 3, 20, 3), new[] { 1, -1, 2 }).ToArray();
		Assert.Equal(new[] { "A10+1=>B20+0", "=A11,B20", "A12+0=>B21+1", "=A12,B22" }, segments.Select(Describe));
	}

	static string Describe(HunkMatcher.Segment s) => s.IsMatch ? $"=A{s.IndexA},B{s.IndexB}" : $"A{s.IndexA}+{s.CountA}=>B{s.IndexB}+{s.CountB}";

	[Fact]
	public void EditMergerMergesLineEditsIntoOneDiff()
	{
		const string original = "l0\nl1\nl2\nl3\n";
		// Edits come out of line order. Ranges include the start and exclude the end, so (3,3)
		// inserts before "l3" and (1,2) replaces "l1".
		var merger = new EditMerger(new[]
		{
			new TextEdit3(default, 3, 3, new[] { "new" }),
			new TextEdit3(default, 1, 2, new[] { "L1", "L1b" }),
		});
		var diff = merger.MergeEdits(original, "file.c");
		Assert.Equal("l0\nL1\nL1b\nl2\nnew\nl3\n", diff.NewText.Text);
		Assert.Equal(diff.NewText.Text, Apply(original, diff.BuildRenderItems()));
		// (1,3) with no lines deletes "l1" and "l2".
		var deleted = new EditMerger(new[] { new TextEdit3(default, 1, 3, new string[0]) }).MergeEdits(original, "file.c");
		Assert.Equal("l0\nl3\n", deleted.NewText.Text);
		Assert.Equal(deleted.NewText.Text, Apply(original, deleted.BuildRenderItems()));

		Assert.Equal("x\ny", new EditMerger(new[] { TextEdit3.ForWholeDocument(default, new[] { "x", "y" }) }).MergeEdits(original, "f").NewText.Text);
		var overlapping = new EditMerger(new[] { new TextEdit3(default, 0, 2, new[] { "a" }), new TextEdit3(default, 1, 3, new[] { "b" }) });
		Assert.Contains("file.c", Assert.Throws<Exception>(() => overlapping.MergeEdits(original, "file.c")).Message);
	}

	class Item : ISyntaxItem
	{
		public string Name;
		public Item(string name) { Name = name; }
		public object Value => Name;
		public EditorFeatures Kind => EditorFeatures.None;
		public SymbolDisplay Scope => null;
		public TextRange2 Owner => TextRange2.Invalid;
		public SourceCoordinates Position => SourceCoordinates.Invalid;
		public ISyntaxItem[] Children => null;
		public TextEditRange Lookup(TokenKind kind) => default;
		public IReferenceResolver Copy() => null;
		public bool TryMatch(ref FileKey key) => false;
		public ZalmeZa.SymbolIndexes.IndexableNameSubtype NameSubtype => default;
	}

	[Fact]
	public void RunReplacerJoinsRunsOfMatchingItems()
	{
		var items = new[] { "", "", "f", "", "g", "", "" }.Select(n => new Item(n)).ToArray();
		var joined = items.ReplaceMatchingRuns(i => i.Name == "", run => new Item("<" + run.Length + ">"));
		Assert.Equal(new[] { "<2>", "f", "<1>", "g", "<2>" }, joined.Select(i => i.Name));
		var none = items.Where(i => i.Name != "").ToArray();
		// With no matching item the same array comes back, not a copy.
		Assert.Same(none, none.ReplaceMatchingRuns(i => i.Name == "", run => null));
	}

	static SourceCoordinates At(int line, int ch) => new SourceCoordinates(line, ch);

	[Fact]
	public void EditBroadcasterMapsPositionsThroughEdits()
	{
		var broadcaster = new EditBroadcaster();
		var session = broadcaster.CreateTracker();
		// Two lines inserted before line 3, then "abc" replaced by "x" on line 1.
		broadcaster.BroadcastEdit(new SpanMapping(At(3, 0), At(3, 0), At(5, 0)));
		broadcaster.BroadcastEdit(new SpanMapping(At(1, 2), At(1, 5), At(1, 3)));
		Assert.Equal(new TextRange2(At(6, 1), At(6, 4)), session.MapRange(new TextRange2(At(4, 1), At(4, 4))));
		// (1,6) lay past the replaced "abc" at 2..5, which now ends at 3: 6 - 5 + 3 = 4.
		Assert.Equal(At(1, 4), session.Move(At(1, 6), ChangeTracker.MappingMode.Default));
		var back = At(6, 1);
		// TryMove maps the other way, from after the edits back to before.
		Assert.True(session.TryMove(ref back));
		Assert.Equal(At(4, 1), back);

		// A fork keeps the tracker alive after the first handle goes; a tracker made later sees only later edits.
		var fork = session.Fork();
		session.Dispose();
		var later = broadcaster.CreateTracker();
		broadcaster.BroadcastEdit(new SpanMapping(At(0, 0), At(0, 0), At(1, 0)));
		Assert.Equal(At(7, 1), fork.Move(At(4, 1), ChangeTracker.MappingMode.Default));
		Assert.Equal(At(5, 1), later.Move(At(4, 1), ChangeTracker.MappingMode.Default));
		fork.Dispose();
		later.Dispose();
	}

	/// <summary>
	/// Line numbers used below: tick spans 4-7, main 9-13, 8 is the blank line between them, and 14
	/// is the empty end after the last newline.
	/// </summary>
	const string MainC = "#include <stdio.h>\n\nint counter;\n\nvoid tick(void)\n{\n    counter++;\n}\n\nint main(void)\n{\n    tick();\n    return 0;\n}\n";

	class FourSpaces : IParameterProvider
	{
		public EditingParameters GetEditingParameters(DocumentPath path) => new EditingParameters(4, false);
	}

	static ResourceInfo OutgoingFile(string name, string text)
	{
		var model = new CCodeModel();
		var lines = text.Split('\n');
		var outline = OutlineDocument.Create(model.Resolve(new SourceDocument(text, 4), null));
		var rules = outline.root.Nodes.Select(n => new OutlineEntry(n, Priority2.Critical, null)).ToArray();
		return new ResourceInfo { Name = name, Tags = lines, Info = new ScanRequest(new DocumentPath("/src/" + name), rules, model, name, lines, true, 0) };
	}

	[Fact]
	public void SnippetMergerReplacesInsertsAndReportsUnknownFiles()
	{
		// The snippet is indented with tabs, and FourSpaces makes the merge indent with four
		// spaces, as the expected text shows.
		var merger = new SnippetMerger(new[] { OutgoingFile("main.c", MainC) }, new FourSpaces());
		var snippet = "void tick(void)\n{\n\tcounter += 2;\n}\n\nvoid reset(void)\n{\n\tcounter = 0;\n}";
		var result = merger.BuildMergeResult(0, new[]
		{
			new ResourceInfo { Name = "main.c", Tags = snippet.Split('\n') },
			new ResourceInfo { Name = "missing.c", Tags = new[] { "int x;" } },
		});

		var error = Assert.Single(result.errors);
		Assert.Equal("missing.c", error.Position.Name);
		Assert.Contains("Could not match 'missing.c'", error.Path);
		// Both changes go to main.c: tick replaced and reset added. Only reset is a new scope.
		Assert.Equal(new[] { "/src/main.c", "/src/main.c" }, result.changes.Select(c => c.Document.FullPath));
		Assert.Equal("reset", Assert.Single(result.scopes).Node.LeafName);

		var merged = new EditMerger(result.changes).MergeEdits(MainC, "main.c").NewText.Text;
		Assert.Equal(MainC.Replace("    counter++;\n}\n", "    counter += 2;\n}\n\nvoid reset(void)\n{\n    counter = 0;\n}\n"), merged);
	}

	class Surface : IEditorSurface2
	{
		public event Action<SourceCoordinates> CaretMoved;
		public SourceCoordinates Anchor { get; set; }
		public void Execute(TextRange2 range, string text) { }
		public void MoveCaret(int line, int ch) => CaretMoved?.Invoke(At(line, ch));
		// what the outline doesn't use
		public event EventHandler<ModeEventArgs> Scrolled { add { } remove { } }
		public event EventHandler<FlagEventArgs> Hovered { add { } remove { } }
		public PriorityLevel Document => default;
		public TextRange2 Caret { get; set; }
		public string GetLine(int line) => throw new NotSupportedException();
		public int LineCount => throw new NotSupportedException();
		public int GetLineLength(int line) => throw new NotSupportedException();
		public LineRange2 GetTokenAt(SourceCoordinates position) => throw new NotSupportedException();
		public int GetLineNumber(SourceCoordinates position) => throw new NotSupportedException();
		public SourceCoordinates GetPosition() => Anchor;
		public string GetDisplayName(TextRange2 range, bool full) => throw new NotSupportedException();
	}

	class Document : IEditorDocument
	{
		public DocumentPath Path => new DocumentPath("/src/main.c");
	}

	class Visitor : IVisitor2
	{
		public List<SemanticOutlineDiff> Visited = new List<SemanticOutlineDiff>();
		public void Visit(SemanticOutlineDiff diff) => Visited.Add(diff);
	}

	class Prefs : IPool<SemanticOutlinePreferences>
	{
		public SemanticOutlinePreferences Current { get; } = new SemanticOutlinePreferences();
		public int Index => 0;
		public string Key => "Outline";
		public event EventCallback<IEnumerator2<SemanticOutlinePreferences>, IndexedValueEventArgs<SemanticOutlinePreferences>> Moved { add { } remove { } }
		public SemanticOutlinePreferences Acquire() => Current;
		public void Release() { }
		public void Clear() { }
	}

	const string EditedC = "#include <stdio.h>\n\nint counter;\n\nint main(void)\n{\n    counter++;\n    return 0;\n}\n\nvoid reset(void)\n{\n    counter = 0;\n}\n";

	static string Describe(PresentableSemanticOutlineNode n) => n.InnerNode.Identity.Text + ":" + n.DiffState;

	static CaretOutlineController LoadedOutline(Surface surface, string text)
	{
		var outline = new CaretOutlineController(surface, new Document(), new Visitor(), new Prefs());
		outline.LoadOutline(new CCodeModel().Resolve(text, "main.c", 1), null, 1);
		return outline;
	}

	static string[] Compare(CaretOutlineController outline, string newText, string oldText = MainC)
	{
		// The diff is passed before the version 2 outline is loaded, and that load is marked
		// against the version 1 outline.
		outline.BeginComparison(new TextDiff(oldText, newText), null);
		outline.LoadOutline(new CCodeModel().Resolve(newText, "main.c", 2), null, 2);
		return outline.PresentableNodes.Select(Describe).ToArray();
	}

	[Fact]
	public void OutlineDiffMarksNewRemovedAndRenamedNodes()
	{
		var outline = LoadedOutline(new Surface(), MainC);
		// tick's lines are gone, so it is Removed. main changed but stays Normal, with HasChanges
		// set.
		Assert.Equal(new[] { "#include <stdio.h>:Normal", "counter:Normal", "tick:Removed", "main:Normal", "reset:New", "(uncaterogized edits):Normal" }, Compare(outline, EditedC));
		var main = outline.PresentableNodes[3];
		Assert.True(main.HasChanges);
		Assert.Null(main.RenamedHint);
		var unchanged = outline.FoldingContextView.BuildChanges().First();
		// The first entry joins the two unchanged nodes in front.
		Assert.Equal((2, "#include <stdio.h>, counter"), (unchanged.MatchCount, unchanged.DisplayText));

		// A function that took the lines of another is reported as renamed, not as removed + new.
		var renamed = LoadedOutline(new Surface(), MainC);
		Compare(renamed, MainC.Replace("tick", "step"));
		var step = renamed.PresentableNodes.Single(n => n.InnerNode.Identity.Text == "step");
		Assert.Equal(DiffTextKind.Normal, step.DiffState);
		Assert.Equal("Renamed from tick", step.RenamedHint);

		// A line added at the end of a file with no final newline (the line break after "int b;" is an edit outside the nodes).
		var atEnd = LoadedOutline(new Surface(), "int a;\nint b;");
		Assert.Equal(new[] { "a:Normal", "b:Normal", "c:New", "(uncaterogized edits):Normal" }, Compare(atEnd, "int a;\nint b;\nint c;", "int a;\nint b;"));
	}

	[Fact]
	public void CaretOutlineFollowsTheCaret()
	{
		// the program's editor surface over an editor document, as the main window joins them
		var document = new EditorDocument(null, new TextBuffer(MainC), false, null, null);
		var surface = new EditorSurface(document, new DocumentPath("/src/main.c"));
		var outline = new CaretOutlineController(surface, surface, new Visitor(), new Prefs());
		var loaded = new List<string[]>();
		outline.NodeChanges.Subscribe((s, e) => loaded.Add(outline.PresentableNodes?.Select(n => n.InnerNode.Identity.Text).ToArray()));
		var current = new List<string>();
		outline.CurrentNodeChanged += (s, e) => current.Add(e.Key?.InnerNode.Identity.Text + "<-" + e.Value?.InnerNode.Identity.Text);

		outline.LoadOutline(new CCodeModel().Resolve(MainC, "main.c", 1), null, 1);
		Assert.Equal(new[] { "#include <stdio.h>", "counter", "tick", "main" }, outline.PresentableNodes.Select(n => n.InnerNode.Identity.Text));
		Assert.Single(loaded);
		document.MoveCaret(At(11, 5), SyncFlags.Append);
		document.MoveCaret(At(12, 1), SyncFlags.Append);
		document.MoveCaret(At(3, 0), SyncFlags.Append);
		Assert.Equal(new[] { "main<-", "<-main" }, current);

		// Moving the caret from the outline moves the document's caret.
		outline.MoveCaret(At(6, 0));
		Assert.Equal(At(6, 0), document.CaretCoordinates);

		outline.Dispose();
		// After Dispose, caret moves raise nothing.
		document.MoveCaret(At(11, 5), SyncFlags.Append);
		Assert.Equal(new[] { "main<-", "<-main" }, current);
	}

	[Fact]
	public void NodeLocatorHighlightsTheGapAroundTheCaret()
	{
		var nodes = LoadedOutline(new Surface(), MainC).PresentableNodes;
		var inside = SemanticNodeLocator.LocateHighlight(At(6, 2), null, nodes);
		Assert.Equal("tick", inside.Node.InnerNode.Identity.Text);
		var between = SemanticNodeLocator.LocateHighlight(At(8, 0), null, nodes);
		Assert.Null(between.Node);
		Assert.Equal(("main", SemanticTreeNodeHighlight.Top), (between.EndNode.InnerNode.Identity.Text, between.Highlight));
		var after = SemanticNodeLocator.LocateHighlight(At(14, 0), null, nodes);
		Assert.Equal(("main", SemanticTreeNodeHighlight.Bottom), (after.EndNode.InnerNode.Identity.Text, after.Highlight));
		Assert.Equal("main", after.BuildRange().LastNode.InnerNode.Identity.Text);
	}
}
