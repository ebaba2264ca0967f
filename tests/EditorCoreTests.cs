using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Auxiliary;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

public class EditorCoreTests
{
	static SourceCoordinates At(int line, int offset) => new SourceCoordinates(line, offset);
	static TextEdit2 Edit(int line, int start, int end, string text) => new TextEdit2(TextRange2.FromLine(line, start, end), text, ComparisonKind.Less);

	// A batch of edits is applied bottom-up inside one edit group; a handler can veto one edit.
	[Fact]
	public void TextBufferAppliesBatchedEditsWithVetoAndEvents()
	{
		var buffer = new TextBuffer("int a;\r\nint b;\r\nint c;");
		var events = new List<string>();
		buffer.StateChanged += (s, e) =>
		{
			// Accepting a ConfirmEventArgs skips that one edit; it then gets no OpenEventArgs.
			if (e is ConfirmEventArgs confirm && confirm.Context.Edit.NewText == "vetoed")
				confirm.Accepted = true;
			events.Add(e.GetType().Name + (e is ItemEventArgs item ? ":" + item.Context.Edit.NewText : ""));
		};

		// Edits run from the bottom line up, so earlier edits never shift the ranges of later
		// ones.
		var end = buffer.ResolveCoordinates(null, Edit(0, 4, 5, "x"), Edit(1, 4, 5, "vetoed"), Edit(2, 4, 5, "yy\nint z"));

		// The "\n" inside new text is stored as "\r\n", matching the buffer's line endings.
		Assert.Equal("int x;\r\nint b;\r\nint yy\r\nint z;", buffer.Text);
		// The returned position is the end of the topmost edit: "x" ending at offset 5.
		Assert.Equal(At(0, 5), end);
		Assert.Equal(new[] { "SaveStateEventArgs", "ConfirmEventArgs:yy\nint z", "OpenEventArgs:yy\nint z", "ConfirmEventArgs:vetoed",
			"ConfirmEventArgs:x", "OpenEventArgs:x", "RestoreStateEventArgs" }, events);
		Assert.Equal("x;\r\nint b;\r\nint", TextExtensions.GetTextInRange(buffer, new TextRange2(At(0, 4), At(2, 3))));
		// A range whose end precedes its start yields the same text as the ordered range.
		Assert.Equal("int", TextExtensions.GetTextInRange(buffer, new TextRange2(At(2, 3), At(2, 0))));
		// Overlapping edits on one line are rejected.
		Assert.Throws<System.ArgumentException>(() => buffer.ResolveCoordinates(null, Edit(0, 0, 3, "a"), Edit(0, 2, 4, "b")));
		// An edit on a line past the end is rejected.
		Assert.Throws<System.ArgumentOutOfRangeException>(() => buffer.ResolveCoordinates(null, Edit(5, 0, 0, "a")));
	}

	// Typing merges into one undo record; undo/redo restore the text; the saved state follows IsEnabled.
	[Fact]
	public void UndoManagerMergesTypingAndTracksSavedState()
	{
		var buffer = new TextBuffer("ab");
		var undo = new UndoManager(buffer, null, null);
		var saved = undo.CreateCurrentStateReference();
		foreach (var (offset, ch) in new[] { (2, "c"), (3, "d"), (4, "e") })
		{
			buffer.ResolveCoordinates(new EditRequestor2(ch), Edit(0, offset, offset, ch));
			buffer.IsEnabled = true; // the host marks the document modified; edits that start unmodified start at the saved state
		}
		// An edit with no requestor is recorded apart from the typing.
		buffer.ResolveCoordinates(null, Edit(0, 0, 1, ""));
		Assert.Equal("bcde", buffer.Text);
		Assert.True(saved.HasEditsSince);
		Assert.Equal(Strength.None, undo.CanUndo);

		undo.Undo(null);
		Assert.Equal("abcde", buffer.Text);
		undo.Undo(null);
		Assert.Equal("ab", buffer.Text);
		// Undoing back to where the reference was taken clears HasEditsSince.
		Assert.False(saved.HasEditsSince);
		Assert.Equal(Strength.Normal, undo.CanUndo);

		undo.Redo(null);
		Assert.Equal("abcde", buffer.Text);
		var afterTyping = undo.CreateCurrentStateReference();
		buffer.ResolveCoordinates(null, Edit(0, 0, 1, "A"));
		Assert.Equal(Strength.Normal, undo.CanRedo);
		Assert.True(afterTyping.HasEditsSince);
		// RevertToState restores the text the reference was taken at, whichever records lie
		// between.
		afterTyping.RevertToState();
		Assert.Equal("abcde", buffer.Text);
		saved.RevertToState();
		Assert.Equal("ab", buffer.Text);
	}

	// The document keeps its tokenized lines, anchors, caret and selection in step with buffer edits.
	[Fact]
	public void EditorDocumentFollowsBufferEdits()
	{
		var buffer = new TextBuffer("first line\n\tsecond\nthird");
		var doc = new EditorDocument(null, buffer, true, null, null);
		Assert.Equal(3, doc.LineCount);
		Assert.Equal(buffer.Text, doc.GetText());

		var anchor = doc.CreateAnchor(At(1, 3), Action2.None);
		doc.CaretCoordinates = At(2, 2);
		doc.Selection = new TextRange2(At(2, 0), At(2, 5));
		buffer.ResolveCoordinates(null, Edit(0, 0, 0, "new\n"));

		Assert.Equal(4, doc.LineCount);
		Assert.Equal(buffer.Text, doc.GetText());
		Assert.Equal(At(2, 3), anchor.Position);
		Assert.Equal(At(3, 2), doc.CaretCoordinates);
		Assert.Equal(new TextRange2(At(3, 0), At(3, 5)), doc.Selection);
		Assert.Equal("second", doc.GetTokenAt(At(2, 2), ClickKind.Default).GetText(buffer.GetEntry(2).Text));
		// One edit raises ChangeVersion to 1.
		Assert.Equal(1, doc.ChangeVersion);
	}

	class Clipboard : INamed2
	{
		public string Text { get; set; }
	}

	static (TextBuffer, EditorDocument, EditorCommandTarget, Clipboard) OpenEditor(string text)
	{
		var buffer = new TextBuffer(text);
		var doc = new EditorDocument(null, buffer, false, null, null);
		var clipboard = new Clipboard();
		return (buffer, doc, new EditorCommandTarget(doc, doc.Model, null, clipboard, null), clipboard);
	}

	// Typing (a new line keeps the indentation), delete, clipboard, duplicate, select all, Tab on a selection, keys.
	[Fact]
	public void EditorCommandTargetEditsAtTheCaret()
	{
		var (buffer, doc, target, clipboard) = OpenEditor("{\n    int a;\n}");
		ICaretTracker caret = doc;
		// Offset 10 is the end of "    int a;".
		caret.CaretPosition = At(1, 10);
		// The new line copies the four-space indentation, so after "b;" the caret is at 4 + 2 = 6.
		target.Editing.ProcessTypedText(null, "\n");
		target.Editing.ProcessTypedText(null, "b;");
		Assert.Equal("{\n    int a;\n    b;\n}", buffer.Text);
		Assert.Equal(At(2, 6), caret.CaretPosition);

		// From the end of "b;", true removes ";" before the caret and false removes the line break
		// after it.
		target.Editing.DeleteText(null, true);
		target.Editing.DeleteText(null, false);
		Assert.Equal("{\n    int a;\n    b}", buffer.Text);

		caret.CaretPosition = At(1, 2);
		// With no selection the whole line, break included, goes to the clipboard and is removed
		// from the buffer.
		target.Editing.CopyToClipboard(null, true);
		Assert.Equal("    int a;\n", clipboard.Text);
		Assert.Equal("{\n    b}", buffer.Text);
		target.Editing.PasteFromClipboard(null);
		Assert.Equal("{\n    int a;\n    b}", buffer.Text);

		caret.CaretPosition = At(0, 0);
		// The line is duplicated below and the caret moves onto the copy.
		target.Editing.DuplicateText(null);
		Assert.Equal("{\n{\n    int a;\n    b}", buffer.Text);
		Assert.Equal(At(1, 0), caret.CaretPosition);

		target.Editing.SelectAll(null);
		Assert.Equal(new TextRange2(At(0, 0), At(3, 6)), caret.Selection);
		caret.Selection = new TextRange2(At(1, 0), At(3, 0));
		target.Editing.HandleTab(null, false);
		Assert.Equal("{\n\t{\n    \tint a;\n    b}", buffer.Text);
		// The first outdent removes the tabs, the second the four spaces.
		target.Editing.HandleTab(null, true);
		target.Editing.HandleTab(null, true);
		Assert.Equal("{\n{\nint a;\n    b}", buffer.Text);

		caret.Selection = TextRange2.Invalid;
		caret.CaretPosition = At(0, 1);
		target.HandleKeyEvent(new InputEventArgs.KeyPressEventArgs(PortableKeyCode.D, PortableKeyModifiers.Control));
		target.HandleKeyEvent(new InputEventArgs.TextInputEventArgs("x"));
		// Ctrl+Z undoes only the typed "x"; the line duplicated by Ctrl+D stays.
		target.HandleKeyEvent(new InputEventArgs.KeyPressEventArgs(PortableKeyCode.Z, PortableKeyModifiers.Control));
		Assert.Equal("{\n{\n{\nint a;\n    b}", buffer.Text);

		doc.SetReadOnly(true);
		// A read-only document ignores typing.
		target.Editing.ProcessTypedText(null, "y");
		Assert.Equal("{\n{\n{\nint a;\n    b}", buffer.Text);
	}

	// Caret movement by character, word, line, page and document; vertical moves keep the column.
	[Fact]
	public void WalkerMovesTheCaret()
	{
		var (buffer, doc, target, _) = OpenEditor("alpha beta\nx\ngamma delta\nlast");
		ICaretTracker caret = doc;
		void Move(TextDocumentCommands.RelativePositionType type, bool extend = false) => target.Selection.GoToRelativePosition(null, type, extend);

		caret.CaretPosition = At(0, 8);
		Move(TextDocumentCommands.RelativePositionType.Down);
		// Line "x" has one character, so column 8 is clamped to 1.
		Assert.Equal(At(1, 1), caret.CaretPosition);
		Move(TextDocumentCommands.RelativePositionType.Down);
		// The next vertical move returns to the remembered column 8.
		Assert.Equal(At(2, 8), caret.CaretPosition);
		Move(TextDocumentCommands.RelativePositionType.Right);
		Move(TextDocumentCommands.RelativePositionType.Right);
		Move(TextDocumentCommands.RelativePositionType.Right);
		// 11 is the end of "gamma delta"; one more Right wraps to the start of the next line.
		Assert.Equal(At(2, 11), caret.CaretPosition);
		Move(TextDocumentCommands.RelativePositionType.Right);
		Assert.Equal(At(3, 0), caret.CaretPosition);
		Move(TextDocumentCommands.RelativePositionType.Left);
		Assert.Equal(At(2, 11), caret.CaretPosition);
		Move(TextDocumentCommands.RelativePositionType.PreviousWord);
		// Offset 6 is the start of "delta".
		Assert.Equal(At(2, 6), caret.CaretPosition);
		Move(TextDocumentCommands.RelativePositionType.StartOfLine, true);
		Assert.Equal(At(2, 0), caret.CaretPosition);
		// The selection runs from the original caret to the new one.
		Assert.Equal(new TextRange2(At(2, 6), At(2, 0)), caret.Selection);
		Move(TextDocumentCommands.RelativePositionType.NextWord);
		Assert.Equal(At(2, 6), caret.CaretPosition);
		// A move without extend drops the selection.
		Assert.False(caret.Selection.IsValid);
		target.PageUpDownAmount = 2;
		Move(TextDocumentCommands.RelativePositionType.PreviousPage);
		Assert.Equal(At(0, 6), caret.CaretPosition);
		Move(TextDocumentCommands.RelativePositionType.EndOfDocument);
		Assert.Equal(At(3, 4), caret.CaretPosition);
		Move(TextDocumentCommands.RelativePositionType.StartOfDocument);
		Assert.Equal(At(0, 0), caret.CaretPosition);
	}

	// Tabs to spaces (also inside a line), LF to CRLF, the indentation statistics, and a detached clone.
	[Fact]
	public void EditorDocumentConvertsWhitespaceAndClones()
	{
		var buffer = new TextBuffer("a\tb\n\t\tc\n  d");
		var doc = new EditorDocument(null, buffer, false, null, null);
		Assert.Equal(new Padding(0, 2, 2, 1), doc.GetIndentationStats());

		// Tabs become spaces even inside a line: the tab after "a" fills up to column 4 with 3
		// spaces.
		doc.ConvertWhitespace(Weekday.Friday, 4);
		Assert.Equal("a   b\n        c\n  d", buffer.Text);
		Assert.Equal(new Padding(0, 2, 0, 2), doc.GetIndentationStats());
		doc.ConvertWhitespace(Weekday.Tuesday, 4);
		Assert.Equal("a   b\r\n        c\r\n  d", buffer.Text);
		Assert.Equal(new Padding(2, 0, 0, 2), doc.GetIndentationStats());
		// Only leading runs of 4 spaces become tabs; "  d" is shorter and the spaces in "a   b"
		// are not leading.
		doc.ConvertWhitespace(Weekday.Thursday, 4);
		Assert.Equal("a   b\r\n\t\tc\r\n  d", buffer.Text);

		using (var handle = doc.GetLineHandle())
		{
			var copy = handle.GetHost();
			buffer.ResolveCoordinates(null, Edit(0, 0, 1, "z"));
			Assert.Equal("a   b", copy.Document.GetEntry(0).Text);
			IEnumerable<ITokenRange> Tokens(int line, int start, int length) => ((IRangeSource)copy.GetLoader(line).Fetch(start, length)).GetTokens();
			Assert.Equal(new[] { 1, 1, 1, 1, 1 }, Tokens(0, 0, 100).Select(t => t.Length));
			Assert.Equal(3, Tokens(0, 1, 3).Count());
			Assert.Equal(new[] { 1, 1, 1 }, Tokens(1, 0, 100).Select(t => t.Length));
		}
	}

	// The C/C++ tokenizer carries a block comment across lines; SplitLines follows it; word ranges;
	// SourceText maps character offsets to UTF-8 byte offsets and lines; EditingParameters column and indent maths.
	[Fact]
	public void TokenizerSourceTextAndEditingParameters()
	{
		// Names in this dictionary come out as Macro tokens.
		var tokenizer = new Tokenizer(new Dictionary<string, int> { ["DEBUG"] = 0 });
		var state = Tokenizer.TokenKind.Whitespace;
		string first = "int a; /* note", second = "more */ DEBUG";
		// The comment is not closed, so state ends as Comment and the next line starts inside it.
		var tokens = tokenizer.Tokenize(first, ref state, 0);
		Assert.Equal(Tokenizer.TokenKind.Comment, state);
		Assert.Equal("/* note", tokens.Last().GetText(first));
		tokens = tokenizer.Tokenize(second, ref state, 0);
		Assert.Equal(new[] { "more */", "DEBUG" }, tokens.Where(t => t.Kind != Tokenizer.TokenKind.Whitespace).Select(t => t.GetText(second)));
		Assert.Equal(Tokenizer.TokenKind.Comment, tokens[0].Kind);
		Assert.Equal(Tokenizer.TokenKind.Macro, tokens.Last().Kind);

		var lines = tokenizer.SplitLines(first + "\n" + second + "\nnext", 0).ToList();
		// The block comment joins the first two lines into one logical line, so three source lines
		// give two.
		Assert.Equal(2, lines.Count);
		Assert.True(lines[0].Line.HasLineContinuation);
		Assert.Equal((1, 3), tokenizer.SplitLines("a;\nint b;", 3).Select(l => (l.Line.LineNumber, l.Tokens.Length)).Single());

		Assert.Equal(TextRange2.FromLine(3, 4, 9), Tokenizer.GetWordRange("int alpha;", At(3, 6), default));
		// The caret just past a word still selects that word.
		Assert.Equal(TextRange2.FromLine(3, 4, 9), Tokenizer.GetWordRange("int alpha;", At(3, 9), default));

		var text = new SourceText("a\u00e9\nb\u20acc");
		// UTF-8 bytes: a 1, é 2, newline 1, b 1, € 3; character 5 ("c") starts at byte 8.
		Assert.Equal(8, text.ToUtf8Offset(5));
		Assert.Equal(5, text.ToSourceOffset(8));
		Assert.Equal(8, text.ToOffset(At(1, 2)));
		// Bytes 4 to 8 hold "b" and the three bytes of €.
		Assert.Equal("b\u20ac", text.GetUtf8Substring(4, 4));
		Assert.Equal(0, text.FindEntryForOffset(3));
		Assert.Equal(1, text.FindEntryForOffset(4));
		Assert.Equal(1, text.FindEntryForOffset(9));
		// The leading mark is stripped from the decoded text.
		Assert.Equal("a\u00e9", new SourceText(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'a', 0xC3, 0xA9 }).Text);

		var parameters = new EditingParameters(4, false);
		// "a" ends at column 1, the tab reaches 4 and "b" ends at 5, where offset 3 ("c") starts.
		Assert.Equal(5, parameters.CharOffsetToColumn("a\tbc", 3));
		Assert.Equal("  ", parameters.DoUpdateIndent("  ", false).Substring(2));
		// Outdenting 6 spaces lands on the previous multiple of 4.
		Assert.Equal("    ", parameters.DoUpdateIndent("      ", true));
		Assert.Equal("\t", parameters.DoUpdateIndent("\t\t", true));
		var edits = new List<TextEdit2>();
		new EditingParameters(4, true).ComputeSpacesToTabsConversion(2, "         x", edits);
		// Of 9 spaces, the first 8 become two tabs; the ninth stays.
		Assert.Equal(TextRange2.FromLine(2, 0, 8), edits.Single().Range);
		Assert.Equal("\t\t", edits.Single().NewText);
	}

	// Completion ranking by match kind (exact, prefix, substring, scattered letters), category fallback,
	// and the filter control's change detection.
	[Fact]
	public void CompletionEngineRanksMatches()
	{
		var items = new[] { "getv", "getValue", "forgetv", "gxetvy", "GetValue", "_getv", "value" }.Select(n => new SimpleCompletionItem(n, null)).ToList();
		for (int i = 0; i < items.Count; i++)
			items[i].Weight = i < 3 ? 1u : 2u;
		var engine = new CompletionEngine(new StringCompletionSource(items));
		var options = CompletionEngine.CompletionOptions.Default;

		var result = engine.SearchCompletions("getv", options);
		Assert.Equal(new[] { (0, CompletionEngine.MatchType.Best), (1, CompletionEngine.MatchType.CaseInsensitivePrefix), (2, CompletionEngine.MatchType.CaseSensitiveSubstring),
			(3, CompletionEngine.MatchType.CaseSensitiveScatter), (4, CompletionEngine.MatchType.CaseInsensitivePrefix), (5, CompletionEngine.MatchType.CaseSensitiveSubstring) },
			result.Items.Select(m => (m.Index, m.Kind)));
		Assert.Equal(0, result.Selected.Index);
		Assert.True(result.IsPrefix);
		Assert.Equal(3u, result.CategoryMask);

		result = engine.SearchCompletions("Gxv", options);
		Assert.Equal((3, CompletionEngine.MatchType.CaseInsensitiveScatter), (result.Selected.Index, result.Selected.Kind));
		Assert.False(result.IsPrefix);
		result = engine.SearchCompletions("V", options);
		// Uppercase "V" matches case-sensitively inside getValue and GetValue only.
		Assert.Equal(new[] { 1, 4 }, result.Items.Where(m => m.Kind == CompletionEngine.MatchType.CaseSensitiveSubstring).Select(m => m.Index));

		options.Categories = 2;
		// Categories = 2 keeps only the weight-2 items.
		Assert.Equal(new[] { 3, 4, 5 }, engine.SearchCompletions("getv", options).Items.Select(m => m.Index));
		options.Categories = 4;
		Assert.Empty(engine.SearchCompletions("getv", options).Items);
		// No item is in category 4; the fallback searches the others and finds 6 matches.
		Assert.Equal(6, engine.SearchWithFallback("getv", options).Count);

		var control = new CompletionFilterControl(engine);
		var first = control.ComputeFilter("getv");
		Assert.True(first.ItemsChanged);
		control.RememberFilter(first);
		Assert.False(control.ComputeFilter("getv").ItemsChanged);
		Assert.True(control.ComputeFilter("getV").ItemsChanged);
		control.Options.Categories = 2;
		Assert.True(control.ComputeFilter("getv").ItemsChanged);
		control.Options.Categories = 4;
		// A filter with no items asks for a reset.
		Assert.True(control.ComputeFilter("getv").ShouldReset);
	}

	class WordKind : IEditorHost2
	{
		public LayoutFlags Flags { get; set; }
		public object RawValueForColorMapping => null;
		public object PresenterCache { get; set; }
	}

	// A caller's provider: words are the symbols, numbers are not.
	class WordReferences : ReferenceProviderBase
	{
		public readonly WordKind Word = new WordKind();

		class WordTokenizer : ITokenizer
		{
			readonly WordKind word;
			public WordTokenizer(WordKind word) { this.word = word; }
			public IEnumerable<LexToken> TokenizeLine(FlaggedToken template, ref IComparable2 state) =>
				Regex.Matches(template.Text, @"\w+").Select(m => new LexToken(word, m.Index, m.Index + m.Length, template.Text));
		}

		/// <summary>
		/// Tokens starting with a digit are never symbols.
		/// </summary>
		protected override bool IsMatch(IEditorHost2 kind, string symbol) => kind == Word && !char.IsDigit(symbol[0]);
		protected override ITokenizer CreateTokenizer() => new WordTokenizer(Word);
	}

	class SymbolRequest : ReferenceModel.ReferenceRequest, RuleHolder.IRuleSource, SemanticContracts.DefinitionRequest
	{
		public IEditorView Primary => null;
		public SourceToken Secondary { get; set; }
		public ReportKind Kind => ReportKind.None;
	}

	// A provider built on ReferenceProviderBase finds a symbol's occurrences, lists the other symbols, and has a definition.
	[Fact]
	public void ReferenceProviderFindsOccurrences()
	{
		const string text = "int count = 1;\ncount += 2;\nreturn count3 + count;";
		var provider = new WordReferences();
		SymbolRequest At_(int line, int start, int end, string symbol) => new SymbolRequest
		{
			Secondary = new SourceToken(default, text, At(line, start), 0, new LexToken(provider.Word, start, end, text.Split('\n')[line]), symbol, null)
		};
		var count = At_(1, 0, 5, "count");

		var references = provider.Lookup(count).Convert(null);
		Assert.Equal("count", references.Symbol);
		// "count3" is a different token, so its "count" prefix is not an occurrence.
		Assert.Equal(new[] { TextRange2.FromLine(0, 4, 9), TextRange2.FromLine(1, 0, 5), TextRange2.FromLine(2, 16, 21) }, references.Items);
		Assert.True(provider.Get(count).IsAvailable);
		// "1" starts with a digit, so neither lookup has a result.
		Assert.Null(provider.Get(At_(0, 12, 13, "1")));
		Assert.Null(provider.Lookup(At_(0, 12, 13, "1")));

		var others = provider.Query(count).Convert(null).Measure(null, At(1, 0));
		Assert.Equal(At(1, 0), others.Position);
		Assert.Equal(new[] { "count", "count3", "int", "return" }, others.Source.Children.Select(c => c.Caption));
		Assert.Equal(new[] { "count", "count3", "return" }, provider.Query(At_(0, 0, 3, "int")).Convert(null).Measure(null, default).Source.Children.Select(c => c.Caption));

		provider.Word.Flags = LayoutFlags.Excluded;
		// Excluding the token kind leaves nothing to query.
		Assert.Null(provider.Query(count));
	}

	class LinesAbove : ISegmentList
	{
		public IPageLoader[] Segments { get; set; }
	}

	class Hint : ITokenRange
	{
		public int Length => 2;
		public ItemFlags Kind => ItemFlags.None;
		public IScope Selection => null;
	}

	class InlineHint : IRangeSource, IVisualLine
	{
		public IHasEnabled Filter => null;
		public IEnumerable<ITokenRange> GetTokens() => new[] { new Hint() };
	}

	// The line view shows augmentation lines (an old copy of a line) between the logical lines, merges inline
	// tokens into a composite line, maps between visible positions and source coordinates, and keeps the column.
	[Fact]
	public void LineViewShowsAugmentations()
	{
		var buffer = new TextBuffer("one\ntwo\nthree");
		var doc = new EditorDocument(null, buffer, false, null, null);
		var view = doc.Model;
		IEnumerable<IProjectNode> Visible() => view.Measure(null, 0, 1, false);
		SourceCoordinates SourceOf(IProjectNode line, int offset) => view.ToSource(line.Lookup(offset, ClickKind.Default));
		Assert.Equal(3, Visible().Count());
		Assert.Equal(1, view.Distance(view.ToPosition(At(1, 0)), view.ToPosition(At(0, 0))));

		var handle = doc.GetLineHandle();
		var copy = handle.GetHost();
		using (handle.Scope())
		{
			handle.Register(1, new LinesAbove { Segments = new[] { copy.GetLoader(1) } });
			handle.Bind(doc, At(2, 0), new InlineHint());
		}
		var lines = Visible().ToList();
		Assert.Equal(4, lines.Count);
		// The augmentation line maps to no source position.
		Assert.Equal(SourceCoordinates.Invalid, SourceOf(lines[1], 1));
		Assert.Equal(At(1, 1), SourceOf(lines[2], 1));
		Assert.Equal(2, view.Distance(view.ToPosition(At(1, 0)), view.ToPosition(At(0, 0))));
		// The 2-character hint comes before the 5 characters of "three".
		Assert.Equal(new[] { 2, 5 }, view.Wrap(lines[3], null, 0, 1).OfType<ITokenRange>().Select(t => t.Length));
		Assert.Equal(SourceCoordinates.Invalid, SourceOf(lines[3], 1));
		Assert.Equal(SourceCoordinates.Invalid, view.ToSource(lines[3].Lookup(1, ClickKind.Alternate)));
		// Offset 3 lies past the 2-character hint, so it maps to source offset 1.
		Assert.Equal(At(2, 1), SourceOf(lines[3], 3));

		Assert.Equal(At(2, 4), view.ToSource(view.ToPosition(At(2, 4))));
		var column = view.Locate(view.ToPosition(At(2, 4)));
		// Column 4 projected onto "one" is clamped to its end at 3.
		Assert.Equal(At(0, 3), view.ToSource(column.Resolve(lines[0]).Value));

		handle.Dispose();
		Assert.Equal(3, Visible().Count());
	}

	class DeferredEdit : IDeferredEdit
	{
	}

	// Edited lines are marked: unsaved edits as Comment, saved ones as Keyword; an edit that is not the user's only as saved.
	[Fact]
	public void EditorDocumentMarksEditedLinesUntilSaved()
	{
		var buffer = new TextBuffer("a\nb\nc\nd");
		var doc = new EditorDocument(null, buffer, true, null, null);
		IEnumerable<(TokenCategory, int, int)> Marks() => doc.LineStyleFeed.GetHighlightBlocks().Select(b => (b.Kind, b.Start, b.Length));
		Assert.Empty(Marks());

		buffer.ResolveCoordinates(null, Edit(1, 1, 1, "x"));
		Assert.Equal(new[] { (TokenCategory.Comment, 1, 1) }, Marks());
		buffer.IsEnabled = true;
		// Marking the buffer modified and then unmodified counts as a save, turning the mark to
		// Keyword.
		buffer.IsEnabled = false;
		Assert.Equal(new[] { (TokenCategory.Keyword, 1, 1) }, Marks());
		// A deferred edit is marked as saved from the start.
		buffer.ResolveCoordinates(new DeferredEdit(), Edit(3, 0, 0, "y"));
		Assert.Equal(new[] { (TokenCategory.Keyword, 1, 1), (TokenCategory.Keyword, 3, 1) }, Marks());
	}

	class CommentState : IComparable2
	{
		public readonly Tokenizer.TokenKind Kind;
		public CommentState(Tokenizer.TokenKind kind) { Kind = kind; }
		/// <summary>
		/// Equal states let re-tokenizing stop where the state after a line is unchanged.
		/// </summary>
		public override bool Equals(object obj) => obj is CommentState other && other.Kind == Kind;
		public override int GetHashCode() => (int)Kind;
	}

	// The language service around the tokenizer (its other members are not used here; ConnectionState has no stable name yet).
	public class Behavior : System.Reflection.DispatchProxy
	{
		public ITokenizer Tokenizer;
		protected override object Invoke(System.Reflection.MethodInfo method, object[] args) => method.Name == "get_Tokenizer" ? Tokenizer : null;
	}

	class CLanguage : ITokenizer
	{
		public readonly WordKind Comment = new WordKind();
		readonly Tokenizer tokenizer = new Tokenizer();
		public int TokenizedLines;
		public IEnumerable<LexToken> TokenizeLine(FlaggedToken template, ref IComparable2 state)
		{
			TokenizedLines++;
			var kind = (state as CommentState)?.Kind ?? global::Tokenizer.TokenKind.Whitespace;
			var tokens = tokenizer.Tokenize(template.Text, ref kind, 0);
			state = new CommentState(kind);
			// Whitespace tokens are dropped; comment tokens get the Comment kind and all others
			// none.
			return tokens.Where(t => t.Kind != global::Tokenizer.TokenKind.Whitespace).Select(t => new LexToken(t.Kind == global::Tokenizer.TokenKind.Comment ? Comment : null, t.Start, t.End, template.Text)).ToArray();
		}
	}

	// An edit that opens a block comment re-tokenizes the following lines until the tokenizer state matches again.
	[Fact]
	public void EditorDocumentRetokenizesFollowingLinesOnStateChange()
	{
		var buffer = new TextBuffer("int a;\nint b;\nint c; */ int d;\nint e;");
		var language = new CLanguage();
		var behavior = System.Reflection.DispatchProxy.Create<IEditorBehavior, Behavior>();
		((Behavior)(object)behavior).Tokenizer = language;
		var doc = new EditorDocument(null, buffer, false, null, null) { Language = behavior };
		bool InComment(int line, int offset) => doc.GetTokenAt(At(line, offset), ClickKind.Default).Kind == language.Comment;
		Assert.False(InComment(1, 1));

		language.TokenizedLines = 0;
		buffer.ResolveCoordinates(null, Edit(0, 6, 6, " /*"));
		Assert.True(InComment(1, 1));
		Assert.True(InComment(2, 1));
		Assert.False(InComment(2, 14));
		Assert.False(InComment(3, 1));
		Assert.Equal(3, language.TokenizedLines);
		Assert.Equal(buffer.Text, doc.GetText());

		buffer.ResolveCoordinates(null, Edit(0, 6, 9, ""));
		Assert.False(InComment(1, 1));
		Assert.False(InComment(2, 1));
	}
}
