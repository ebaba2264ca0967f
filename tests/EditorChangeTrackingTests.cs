using System.Linq;
using System.Text;
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

// The change tracker and the Tab completion handler: VisualGDB-Android-Monitor/ESPFetcher/Code/CompletionTracker.cs (and
// FilterContext.cs, which uses it) need CommandExtensions; tests/Tests.csproj compiles this file
// only while src/Dravidor.csproj does not remove them.
public class EditorChangeTrackingTests
{
	/// <summary>
	/// Shorthand for a position as a zero-based line and a character offset within it.
	/// </summary>
	static SourceCoordinates At(int line, int offset) => new SourceCoordinates(line, offset);
	/// <summary>
	/// An edit replacing characters start..end of one line with text; start == end inserts.
	/// </summary>
	static TextEdit2 Edit(int line, int start, int end, string text) => new TextEdit2(TextRange2.FromLine(line, start, end), text, ComparisonKind.Less);

	// The node the tracker hangs off (document manager, its component host and the starter of deferred work):
	// proxies that count the starts of the deferred work the tracker releases.
	public class Node : System.Reflection.DispatchProxy
	{
		public int Started;
		public object Data, Starter;
		protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
		{
			switch (method.Name)
			{
				case "get_Data": return Data;
				case "CreateStarter": return Starter;
				case "Start": Started++; return null;
			}
			// Members the switch does not serve return a default value, or null for void and
			// reference types, because a null return for a value-type member could not be unboxed.
			return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? System.Activator.CreateInstance(method.ReturnType) : null;
		}

		public static IDocumentManager Create(out Node starter)
		{
			// Wiring: the manager's Data is the host, the host's CreateStarter returns the third
			// proxy, and Start calls land on that proxy.
			var manager = Create<IDocumentManager, Node>();
			var host = Create<IComponentHost, Node>();
			var start = Create<IStartable, Node>();
			((Node)(object)manager).Data = host;
			((Node)(object)host).Starter = start;
			// Start increments only the proxy it is called on, so the caller must read Started
			// from this one.
			starter = (Node)(object)start;
			return manager;
		}
	}

	class Document : IEditorDocument
	{
		public DocumentPath Path { get; set; }
	}

	[Fact]
	public void Utf8BomEncodingKeepsTheByteOrderMark()
	{
		var codec = new Utf8BomEncoding();
		// The three leading bytes are the byte order mark, so the decoded text is only "h" and the
		// two-byte é; the returned encoder writes the mark back.
		var text = codec.Decode(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'h', 0xC3, 0xA9 }, out var encoder);
		Assert.Equal("h\u00e9", text);
		Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'x' }, encoder.LoadBytes("x"));
		// Without a mark in the input, the encoder handed back writes none.
		Assert.Equal("x", codec.Decode(Encoding.UTF8.GetBytes("x"), out encoder));
		Assert.Equal(new byte[] { (byte)'y' }, encoder.LoadBytes("y"));
		// An encoder from Create writes no mark either.
		Assert.Equal(new byte[] { (byte)'y' }, codec.Create().LoadBytes("y"));
	}

	// The change tracker versions the edits of subscribed buffers (typing merges into one change).
	[Fact]
	public void DocumentChangeTrackerVersionsEdits()
	{
		var tracker = new DocumentChangeTracker(Node.Create(out var node));
		var buffer = new TextBuffer("a\nb\nc");
		var path = new DocumentPath("/src/main.c");
		var subscription = tracker.Subscribe(path, buffer);
		var start = tracker.BeginVersion();
		buffer.ResolveCoordinates(null, Edit(0, 1, 1, "x"));
		buffer.ResolveCoordinates(null, Edit(0, 2, 2, "y"));
		Assert.Single(tracker.GetChangesSince(path, start));
		// A new version starts a separate change, so the next edit is counted apart from the
		// typing.
		var middle = tracker.BeginVersion();
		buffer.ResolveCoordinates(null, Edit(1, 0, 0, "new\n"));
		Assert.Single(tracker.GetChangesSince(path, middle));
		var changes = tracker.GetChangesSince(path, start);
		Assert.Equal(2, changes.Count);
		var position = At(2, 0);
		foreach (var change in changes)
			change.TryMap(position, out position);
		Assert.Equal(At(3, 0), position);

		// The document is not reported as changed while its subscription is unlocked.
		Assert.Empty(tracker.GetChangedDocuments());
		subscription.IsLocked = true;
		Assert.Equal(new[] { path }, tracker.GetChangedDocuments().Select(d => d.Path));
		Assert.Equal("axy\nnew\nb\nc", tracker.GetChanges(default).Single().text);
		buffer.IsEnabled = true;
		using (var snapshot = tracker.CreateSnapshot())
			Assert.Equal(new[] { path }, snapshot.Items().Select(d => d.Path));
		Assert.True(node.Started > 0);
		// After disposal the buffer's history is dropped and later edits are no longer recorded.
		subscription.Dispose();
		buffer.ResolveCoordinates(null, Edit(0, 0, 0, "z"));
		Assert.Empty(tracker.GetChangesSince(path, start));
		Assert.Empty(tracker.GetChangedDocuments());
	}

	// Caret history: a jump of 10 lines or more, or to another document, makes a node; back and forward walk them,
	// and a node follows the edits made since it was left.
	[Fact]
	public void CompletionTrackerWalksCaretHistory()
	{
		var changes = new DocumentChangeTracker(Node.Create(out _));
		var history = new CompletionTracker(changes);
		var main = new Document { Path = new DocumentPath("/src/main.c") };
		var other = new Document { Path = new DocumentPath("/src/other.c") };
		var buffer = new TextBuffer(string.Join("\n", Enumerable.Range(0, 200).Select(i => "line" + i)));
		changes.Subscribe(main.Path, buffer);

		var session = history.CreateSession(main, At(5, 0));
		session.Commit();
		// A move of 3 lines is under the 10-line threshold and makes no node.
		session.Apply(At(8, 1), SyncFlags.None);
		// 8 to 40 is a jump, so a node is made.
		session.Apply(At(40, 2), SyncFlags.None);
		session.Apply(At(45, 0), SyncFlags.None);
		// 45 to 100 is a jump; the node made records 45, the place left.
		session.Apply(At(100, 3), SyncFlags.None);
		// Nothing lies forward of the newest position.
		Assert.Null(history.GetAdjacentNode(Mode2.None));

		// Two lines inserted above move the node left at 45 to 47.
		buffer.ResolveCoordinates(null, Edit(0, 0, 0, "x\ny\n"));
		var back = history.GetAdjacentNode(Mode2.Backward);
		Assert.Equal((main.Path, At(47, 0)), (back.Path, back.Location));

		var otherSession = history.CreateSession(other, At(3, 0));
		otherSession.Commit();
		back = history.GetAdjacentNode(Mode2.Backward);
		// The node at 100 is made only when the caret leaves for other.c, after the edit, so it is
		// not shifted.
		Assert.Equal((main.Path, At(100, 3)), (back.Path, back.Location));

		// Back from the newest node and forward to it again: it moves by the edits made since it was left.
		session.Commit();
		buffer.ResolveCoordinates(null, Edit(0, 0, 0, "w\n"));
		session.Apply(At(101, 3), SyncFlags.None);
		using (history.GetAdjacentNode(Mode2.Backward).Track())
			otherSession.Commit();
		// Only this one-line insert comes after the caret left 101, so forward finds it one line
		// lower, at 102.
		buffer.ResolveCoordinates(null, Edit(0, 0, 0, "v\n"));
		var forward = history.GetAdjacentNode(Mode2.None);
		Assert.Equal((main.Path, At(102, 3)), (forward.Path, forward.Location));
	}

	class AnchoredText : IAnchoredDocument
	{
		public readonly TextBuffer Buffer;
		public AnchoredText(string text) { Buffer = new TextBuffer(text); }
		public SourceCoordinates Anchor { get; set; }
		public string GetDisplayName(TextRange2 range, bool extended = true) => TextExtensions.GetTextInRange(Buffer, range);
		public void Execute(TextRange2 range, string text) => Buffer.ResolveCoordinates(null, new TextEdit2(range, text, ComparisonKind.Less));
	}

	class Action : EditorAction
	{
		public string Handled = "";
		public Action(CompletionEngine engine, IAnchoredDocument document, char delimiter) : base(engine, document, document.Anchor, "complete", 1, false, delimiter) { }
		public override void HandleChar(char ch) => Handled += ch;
		public override void Process(object sender, TextRange2 range, bool flag) { }
	}

	class ForwardingHandler : TabCompletionHandler
	{
		protected override void ResolveInsertion(EditorAction action, IDescriptor item, ref bool handled, ref bool forwardDelimiter) => handled = forwardDelimiter = true;
	}

	// Tab commits the selected completion over the word at the anchor; other delimiters need an active item.
	[Fact]
	public void TabCompletionHandlerInsertsTheItem()
	{
		var engine = new CompletionEngine(new StringCompletionSource(new[] { "count", "counter" }, null));
		// The anchor is the end of "cou": "x = " is 4 characters plus 3.
		var document = new AnchoredText("x = cou;") { Anchor = At(0, 7) };
		var tab = new Action(engine, document, '\t');
		Assert.True(new TabCompletionHandler().Validate(tab));
		Assert.Equal("x = counter;", document.Buffer.Text);
		// The anchor ends up after the inserted word: 4 + 7 = 11.
		Assert.Equal(At(0, 11), document.Anchor);
		Assert.Equal("counter", tab.Label);

		// A space with no active item is not handled.
		Assert.False(new TabCompletionHandler().Validate(new Action(engine, document, ' ')));
		var space = new Action(engine, document, ' ') { IsActive = true };
		// Setting forwardDelimiter passes the space to HandleChar and leaves the buffer untouched.
		Assert.True(new ForwardingHandler().Validate(space));
		Assert.Equal(" ", space.Handled);
		Assert.Equal("x = counter;", document.Buffer.Text);
	}
}
