using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using ZalmeZa.Documents;
using ZalmeZa.Commands;
using GardaTec.Terminal;
using Dravidor.ObjectSystem.Keyboard;
using Xunit;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// xUnit runs the tests of one collection one after another. A test here changes the static
/// Comparers.ActiveMode.
/// </summary>
[Collection("Platform mode")]
public class TerminalTests
{
	// A plain-text view for the terminal screen model: each document is a list of lines.
	class TextView : IEditorSurface, ITerminalSink
	{
		public int VisibleLines { get; set; } = 5;
		public int VisibleColumns { get; set; } = 20;
		public int LineOffset { get; set; }
		public bool HScrollVisible { set { } }
		public bool NeedsLineAttributes => false;
		public bool HideCursor { get; set; }
		public int Beeps;
		public readonly List<Buffer> Documents = new List<Buffer>();
		public Buffer Active;
		public readonly List<byte> Sent = new List<byte>();

		public ITextBuffer CreateEmptyDocument(IRenderer tracker)
		{
			var doc = new Buffer(this, tracker);
			Documents.Add(doc);
			return doc;
		}
		public void MoveCaret(SourceCoordinates coord) { }
		public void ClearSelection(bool acrossLines) { }
		public void Update(Anchor anchor) { }
		public void OnLineLengthIncreased(int line) { }
		public void RequestForcibleCursorUpdating() { }
		public void Beep() => Beeps++;
		public IDisposable BeginTrackingMouse() => new ActionDisposable(() => { });
		public void SendTerminalInput(byte[] data, Grade inputSource) => Sent.AddRange(data);

		public string TakeSent()
		{
			var s = Encoding.UTF8.GetString(Sent.ToArray());
			Sent.Clear();
			return s;
		}

		public class Buffer : ITextBuffer
		{
			readonly TextView _View;
			public readonly IRenderer Colors;
			/// <summary>
			/// A buffer always holds at least one line. ResetContent and RemoveLines put back an
			/// empty one.
			/// </summary>
			public readonly List<string> Lines = new List<string> { "" };
			public Buffer(TextView view, IRenderer colors) { _View = view; Colors = colors; }
			public int LineCount => Lines.Count;
			public string GetLine(int line) => line < Lines.Count ? Lines[line] : null;
			public void Activate() => _View.Active = this;
			public void AppendLine(string text) => Lines.Add(text);
			public void ResetContent() { Lines.Clear(); Lines.Add(""); }
			public void RemoveLines(int firstLine, int count)
			{
				// The count is clamped, so removing past the end doesn't throw.
				Lines.RemoveRange(firstLine, Math.Min(count, Lines.Count - firstLine));
				if (Lines.Count == 0)
					Lines.Add("");
			}
			public void ReplaceLineSubstring(SourceCoordinates position, int length, string text)
			{
				if (position.Line >= Lines.Count)
					return;
				string line = Lines[position.Line];
				// A negative length, or one past the end, replaces up to the end of the line.
				if (length < 0 || position.CharOffset + length > line.Length)
					length = line.Length - position.CharOffset;
				Lines[position.Line] = line.Substring(0, position.CharOffset) + text + line.Substring(position.CharOffset + length);
			}
			public void InsertText(SourceCoordinates position, string text)
			{
				// A position past the last line appends at the end of the last line.
				if (position.Line >= Lines.Count)
					position = new SourceCoordinates(Lines.Count - 1, Lines[Lines.Count - 1].Length);
				string line = Lines[position.Line];
				// Text containing '\n' becomes several lines: inserting "X\nY" at 1 in "ab" gives
				// "aX" and "Yb".
				var parts = (line.Substring(0, position.CharOffset) + text + line.Substring(position.CharOffset)).Split('\n');
				Lines.RemoveAt(position.Line);
				Lines.InsertRange(position.Line, parts);
			}
		}
	}

	/// <summary>
	/// Missing rows read as empty and trailing spaces are trimmed, so a cleared row equals "".
	/// </summary>
	static string[] Screen(PageCache t, TextView v) => Enumerable.Range(0, v.VisibleLines).Select(r => (t.GetLineText(r) ?? "").TrimEnd()).ToArray();

	/// <summary>
	/// Records text, the colour of every cell ("." for default, "fg/bg" with "!" for bright),
	/// caret, active buffer, title and directory, so two terminals compare in full.
	/// </summary>
	static string Dump(PageCache t, TextView v)
	{
		var sb = new StringBuilder();
		foreach (var doc in v.Documents)
			for (int l = 0; l < doc.LineCount; l++)
			{
				sb.Append(doc.Lines[l]).Append('|');
				var cells = doc.Colors.GetRun(l).Cells;
				for (int c = 0; cells != null && c < doc.Lines[l].Length && c < cells.Length; c++)
					sb.Append(cells[c].IsDefault ? "." : cells[c].Foreground + "/" + cells[c].Background + (cells[c].IsBright ? "!" : "")).Append(',');
				sb.AppendLine();
			}
		return sb.Append(t.CaretPosition).Append(t.ActiveBufferIndex).Append(t.Title).Append(t.CurrentDirectory).ToString();
	}

	[Fact]
	public void PageCacheEmulatesATerminal()
	{
		var v = new TextView();
		var t = new PageCache(v);
		// The tab goes from column 5 to 8, so X sits at 8 and the caret at column 9 of row 1. BEL
		// beeps without printing.
		t.Write("hello\r\nworld\tX\a");
		Assert.Equal(new[] { "hello", "world   X", "", "", "" }, Screen(t, v));
		Assert.Equal(new TextPosition2(9, 1), t.CaretPosition);
		Assert.Equal(1, v.Beeps);

		// Rows and columns are 1-based. 3;2H puts Z at row 3 column 2, and K clears "llo" after
		// "he". 1P deletes the "o" of "world", then up one and right two puts "!" at column 4.
		t.Write("\x1b[3;2HZ\x1b[1;3H\x1b[K\x1b[2;2H\x1b[1P\x1b[A\x1b[2C!");
		Assert.Equal(new[] { "he !", "wrld   X", " Z", "", "" }, Screen(t, v));
		// Row 6 is past the 5 visible rows, so E lands on row 5. 3g clears all tab stops and ESC H
		// sets one at column 3, where the tab after CR writes "+".
		t.Write("\x1b[6;1HE\x1b[3g\x1b[1;3H\x1bH\r\t+");
		Assert.Equal(new[] { "he+!", "wrld   X", " Z", "", "E" }, Screen(t, v));

		// Colours are stored as the palette index plus one: 31 gives 2, 42 gives background 3,
		// 38;5;200 gives 201 and 38;5;255 gives 256. A later 42 overrides 48;5;99, and 91 or 1
		// sets bright.
		t.Write("\x1b[2J\x1b[1;1H\x1b[31mR\x1b[42mG\x1b[0mn\x1b[38;5;200mQ\x1b[0;91mB\x1b[0;1;38;5;255;48;5;99;42mW");
		Assert.Equal("RGnQBW", t.GetLineText(0));
		var cells = v.Active.Colors.GetRun(0).Cells;
		Assert.Equal(2, cells[0].Foreground);
		Assert.Equal(3, cells[1].Background);
		Assert.True(cells[2].IsDefault);
		Assert.Equal(201, cells[3].Foreground);
		Assert.True(cells[4].IsBright);
		Assert.Equal(((short)256, (short)3, true), (cells[5].Foreground, cells[5].Background, cells[5].IsBright));

		// OSC 0 and 2 set the title and end with BEL or ESC \. The later one wins, and the ';'
		// inside "build; ok" stays in the title. OSC 7 keeps the URL as sent.
		t.Write("\x1b]0;first\x07\x1b]2;build; ok\x1b\\\x1b]7;file://host/tmp/x\x07");
		Assert.Equal("build; ok", t.Title);
		Assert.Equal("file://host/tmp/x", t.CurrentDirectory);

		// Explicit moves (CSI C/D, G, H) stop at the last column.
		t.Write("\x1b[0m\x1b[2J\x1b[1;1H\x1b[999C\x1b[3D1\x1b[99G2\x1b[3;99H3");
		Assert.Equal(new[] { new string(' ', 16) + "1  2", "", new string(' ', 19) + "3", "", "" }, Screen(t, v));

		// Scroll region rows 2-4: a line feed at its bottom scrolls only those rows.
		t.Write("\x1b[0m\x1b[2J\x1b[1;1Htop\x1b[5;1Hfoot\x1b[2;4ra\r\nb\r\nc\r\nd");
		Assert.Equal(new[] { "top", "b", "c", "d", "foot" }, Screen(t, v));

		// The alternate screen keeps the main screen intact.
		t.Write("\x1b[r\x1b[?1049h\x1b[1;1Hfull-screen app");
		Assert.Equal(1, t.ActiveBufferIndex);
		Assert.Equal("full-screen app", t.GetLineText(0));
		t.Write("\x1b[?1049l");
		Assert.Equal(new[] { "top", "b", "c", "d", "foot" }, Screen(t, v));
		t.Write("\x1b[?1049h");
		// Each entry into the alternate screen starts it blank.
		Assert.Equal(new[] { "", "", "", "", "" }, Screen(t, v));
		t.Write("\x1b[?1049l");
		// Empty parameters are skipped: "2;3;H" is row 2 column 3 and "3;1;;H" is row 3 column 1.
		t.Write("\x1b[2;3;H*\x1b[3;1;;H+");
		Assert.Equal(new[] { "top", "b *", "+", "d", "foot" }, Screen(t, v));

		// A line longer than the screen wraps; the rows join again into one logical line.
		var wv = new TextView();
		var wrapped = new PageCache(wv);
		// 22 characters on 20 columns wrap onto a second row. The segment for row 0 joins both
		// rows, and character 21 maps to column 1 of the second row, so row 2 holds "next".
		wrapped.Write(new string('x', 20) + "yz\r\nnext");
		var blocks = wrapped.GetSegments(0).Blocks;
		Assert.Equal(new[] { new string('x', 20) + "yz", "next" }, blocks.Select(b => b.Text));
		Assert.Equal(new TextPosition2(1, 1), blocks[0].GetCoordinate(21));
		Assert.Equal(new[] { "next" }, wrapped.GetSegments(2).Blocks.Select(b => b.Text));

		// Each sequence split over two writes gives the same screen as one write.
		string text = "a\x1b[1;31mred\x1b[0m\r\n\x1b]0;T;x\x1b\\b\tc\x1b[2;1H\x1b[K\x1b[?1049hA\x1b[?1049l\x1b]7;/w\x07\x1b[38;5;9mz";
		var whole = new TextView();
		var expected = new PageCache(whole);
		expected.Write(text);
		for (int split = 1; split < text.Length; split++)
		{
			var sv = new TextView();
			var st = new PageCache(sv);
			st.Write(text.Substring(0, split));
			st.Write(text.Substring(split));
			Assert.Equal(Dump(expected, whole), Dump(st, sv));
		}
	}

	[Fact]
	public void PageCacheSendsKeysAndMouseAsAVtTerminal()
	{
		var v = new TextView();
		var t = new PageCache(v) { Connection = v };
		// SendKey returns true when it sent bytes.
		Assert.True(t.SendKey(PortableKeyCode.Up, false, PortableKeyModifiers.None));
		t.SendKey(PortableKeyCode.Home, false, PortableKeyModifiers.None);
		t.SendKey(PortableKeyCode.F5, false, PortableKeyModifiers.None);
		t.SendKey(PortableKeyCode.F5, false, PortableKeyModifiers.Control);
		t.SendKey(PortableKeyCode.F1, false, PortableKeyModifiers.Shift);
		t.SendKey(PortableKeyCode.Delete, false, PortableKeyModifiers.None);
		t.SendKey(PortableKeyCode.Up, false, PortableKeyModifiers.Control);
		t.SendKey(PortableKeyCode.Home, false, PortableKeyModifiers.Shift);
		// Modifiers go as a second parameter, 2 for Shift and 5 for Ctrl. Plain keys send no
		// parameter.
		Assert.Equal("\x1b[A\x1b[H\x1b[15~\x1b[15;5~\x1b[1;2P\x1b[3~\x1b[1;5A\x1b[1;2H", v.TakeSent());

		// Application cursor keys (DECCKM) and keypad (DECKPAM).
		t.Write("\x1b[?1h\x1b=");
		t.SendKey(PortableKeyCode.Up, false, PortableKeyModifiers.None);
		t.SendKey(PortableKeyCode.Left, false, PortableKeyModifiers.Control);
		t.SendKey(PortableKeyCode.NumPad5, false, PortableKeyModifiers.None);
		// In application mode, unmodified Up uses ESC O while a modified key keeps the CSI form.
		// NumPad5 sends ESC O u.
		Assert.Equal("\x1bOA\x1b[1;5D\x1bOu", v.TakeSent());
		t.Write("\x1b[?1l\x1b>");
		// With the numeric keypad, NumPad5 sends nothing and SendKey returns false.
		Assert.False(t.SendKey(PortableKeyCode.NumPad5, false, PortableKeyModifiers.None));
		t.SendKey(PortableKeyCode.Down, false, PortableKeyModifiers.None);
		Assert.Equal("\x1b[B", v.TakeSent());

		// Ctrl+letter is text the view sends itself (TerminalPresenter.ProcessKeyPress): SendKey leaves it.
		Assert.False(t.SendKey(PortableKeyCode.C, false, PortableKeyModifiers.Control));
		Assert.Equal("", v.TakeSent());

		// Mouse reports (X10 encoding) once the program asks for them.
		var at = new TextPosition2(2, 3);
		// Before ESC [?1000h, a click sends nothing.
		t.HandleInput(new KeyboardEventArgs.KeyActionEventArgs(at, KeyboardEventArgs.KeyAction.Pressed, PortableKeyModifiers.None, false));
		Assert.Equal("", v.TakeSent());
		t.Write("\x1b[?1000h");
		var press = new KeyboardEventArgs.KeyActionEventArgs(at, KeyboardEventArgs.KeyAction.Pressed, PortableKeyModifiers.Control, false);
		t.HandleInput(press);
		t.HandleInput(new KeyboardEventArgs.KeyActionEventArgs(at, KeyboardEventArgs.KeyAction.Pressed, PortableKeyModifiers.None, true));
		t.HandleInput(new KeyboardEventArgs.KeyCodeEventArgs(at, PortableKeyModifiers.None, 120));
		Assert.True(press.Handled);
		// Each report is ESC [ M and three bytes, each a value plus 32. The Ctrl press is 16
		// ("0"), the release 3 ("#") and the wheel turn of 120 is 64 ("`"). Position (2, 3) goes
		// 1-based as "#$".
		Assert.Equal("\x1b[M0#$\x1b[M##$\x1b[M`#$", v.TakeSent());
	}

	// Runs posted work on one thread, as the UI dispatcher does.
	internal class QueueContext : DispatchContext
	{
		/// <summary>
		/// All posted work runs on this one background thread, in the order it was posted.
		/// </summary>
		readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();
		public QueueContext() => new Thread(() => { foreach (var a in _Queue.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
		public override bool IsSynchronous => false;
		protected override void PostCore(Action action, Phase phase) => _Queue.Add(action);
		/// <summary>
		/// Blocks until the function has run on the queue thread, so it must not be called from
		/// that thread.
		/// </summary>
		protected override object InvokeOnContext(Func<object> function)
		{
			object result = null;
			using (var done = new ManualResetEventSlim())
			{
				_Queue.Add(() => { result = function(); done.Set(); });
				done.Wait();
			}
			return result;
		}
		public override IServiceHost CreateTimer(double interval, EventHandler handler, bool start)
		{
			var timer = new PostingTimer(this, (int)interval, handler);
			if (start)
				timer.Start();
			return timer;
		}

		class PostingTimer : IServiceHost
		{
			readonly Timer _Timer;
			readonly int _Interval;
			public PostingTimer(QueueContext owner, int interval, EventHandler handler)
			{
				_Interval = interval;
				// The callback posts the handler to the queue, so the handler runs on the queue
				// thread. With no due time, the timer waits for Start.
				_Timer = new Timer(_ => owner.PostCore(() => handler(this, EventArgs.Empty), Phase.None));
			}
			/// <summary>
			/// The first tick comes after one interval, then one every interval.
			/// </summary>
			public void Start() => _Timer.Change(_Interval, _Interval);
			public void Stop() => _Timer.Change(Timeout.Infinite, Timeout.Infinite);
		}
	}

	[Fact]
	public void CommandHostStreamsARealProcess()
	{
		var host = new CommandHost(new QueueContext());
		var events = new List<CommandEvent>();
		var completed = new ManualResetEventSlim();
		var tracker = new CommandTracker();
		// The tracker set on the start event comes back on the completion event.
		host.Received += (s, e) =>
		{
			if (e is CommandEvent.StartedEvent started)
				started.Tracker = tracker;
			lock (events)
				events.Add(e);
			if (e is CommandEvent.CompletedEvent)
				completed.Set();
		};

		// The shell prints "a\nb", waits for a line on its input, prints that line after a space
		// and exits with 3. The "hi\n" written below answers the read.
		var command = new BatchCommand("printf 'a\\nb'; read x; printf ' %s' \"$x\"; exit 3", new DocumentPath(System.IO.Path.GetTempPath()), null);
		host.BeginCommand(new ProcessStreamPair(command));
		Assert.True(host.IsRunningCommand);
		host.Write(Encoding.UTF8.GetBytes("hi\n"), Grade.None);
		Assert.True(completed.Wait(20000));
		// Asked for after completion, the prompt comes as the last event, right after
		// CompletedEvent.
		host.RequestPrompt();

		lock (events)
		{
			var started = Assert.IsType<CommandEvent.StartedEvent>(events[0]);
			Assert.Equal(command.CommandLine, started.StartInfo.Command);
			Assert.Equal("a\nb hi", string.Concat(events.OfType<CommandEvent.OutputEvent>().Select(o => o.Text)));
			var done = Assert.IsType<CommandEvent.CompletedEvent>(events[events.Count - 2]);
			Assert.Equal(3, done.ExitCode);
			Assert.Same(tracker, done.Tracker);
			Assert.True(done.Duration > TimeSpan.Zero);
			Assert.IsType<CommandEvent.PromptEvent>(events[events.Count - 1]);
		}
		Assert.False(host.IsRunningCommand);
		host.Dispose();
	}

	class Workspace : IWorkspace2
	{
		/// <summary>
		/// Only paths without a target exist here, giving "&gt;" below; a target path gives "$ ".
		/// </summary>
		public bool Exists(DocumentPath path) => path.TargetID == null;

		// The rest of IWorkspace2 (Interop.cs); the prompt asks only Exists.
		IStreamPair IWorkspace2.Open(CommandWithEnvironment command) => throw new NotSupportedException();
		IProjectDocument[] IWorkspace2.Plugins => throw new NotSupportedException();
		IPool<GlobalSmartTerminalPreferences> IWorkspace2.Preferences => throw new NotSupportedException();
		event EventCallback<IWorkspace2, TerminalEventArgs> IWorkspace2.Changed { add { } remove { } }
		void IWorkspace2.Navigate(DocumentPath path, SourceCoordinates? position) => throw new NotSupportedException();
		void IWorkspace2.Rename(string oldName, string newName) => throw new NotSupportedException();
		IFlagsProvider IWorkspace2.Lookup(DocumentPath path) => throw new NotSupportedException();
		DocumentPath IWorkspace2.Root => throw new NotSupportedException();
		ParserPipeline IWorkspace2.Parse(BatchCommand command) => throw new NotSupportedException();
		void IWorkspace2.Apply(ItemGroup group) => throw new NotSupportedException();
		void IWorkspace2.Collect(IResultSource source, List<INode> nodes) => throw new NotSupportedException();
		DocumentPath IWorkspace2.Normalize(DocumentPath path) => throw new NotSupportedException();
		DocumentPath IWorkspace2.Resolve(DocumentPath path, string name, AppHost host) => throw new NotSupportedException();
	}

	[Fact]
	public void TerminalStateHistoryHostsPromptsAndKeys()
	{
		// Command history: back/forward keeps the line being typed; running a command moves it to the end.
		var prefs = new SmartTerminalPreferences
		{
			CommandHistory = new[] { "make", "ls" }.Select(c => new SmartTerminalPreferences.CommandHistoryEntry { CommandLine = c }).ToArray(),
			DirectoryHistory = new[] { "/a", "/b", "/c" }.Select(d => new SmartTerminalPreferences.DirectoryHistoryEntry { Path = new DocumentPath(d) }).ToArray(),
		};
		var state = new HistoryState(prefs);
		var commands = state.CommandHistory;
		string typed = "gi";
		// Navigation asks for the line being typed, so going back saves "gi" and coming forward
		// again restores it.
		commands.CurrentRequested += (s, e) => e.Entry = new SmartTerminalPreferences.CommandHistoryEntry { CommandLine = typed };
		void Go(bool back) { commands.Navigate(back); typed = commands.Current.CommandLine; }
		Assert.False(commands.CanGoForward);
		Go(true);
		Go(true);
		Assert.Equal("make", typed);
		Assert.False(commands.CanGoBack);
		Go(false);
		Go(false);
		Assert.Equal("gi", typed);
		typed = "make";
		// Pushing "make" moves the existing entry to the end rather than adding a second one.
		commands.PushCurrent(true);
		Assert.Equal(new[] { "ls", "make" }, commands.ToArray().Select(c => c.CommandLine));

		// Directory history records where the terminal is on each move.
		var dirs = state.DirectoryHistory;
		string cwd = "/c";
		dirs.CurrentRequested += (s, e) => e.Entry = new SmartTerminalPreferences.DirectoryHistoryEntry { Path = new DocumentPath(cwd) };
		dirs.Navigate(true);
		cwd = dirs.Current.Path.FullPath;
		Assert.Equal("/b", cwd);
		dirs.Navigate(true);
		Assert.Equal("/a", dirs.Current.Path.FullPath);
		Assert.True(dirs.CanGoForward);
		// Forward again goes back up to the newest folder: moving through the history keeps its order.
		cwd = "/a";
		dirs.Navigate(false);
		cwd = dirs.Current.Path.FullPath;
		dirs.Navigate(false);
		Assert.Equal("/c", dirs.Current.Path.FullPath);
		cwd = "/home";
		dirs.GoHome();
		// After GoHome, only the current folder is left in the history.
		Assert.Equal(new[] { "/home" }, state.ToPreferences(new DocumentPath(cwd)).DirectoryHistory.Select(d => d.Path.FullPath));
		Assert.False(dirs.CanGoBack);

		// Remote host URLs for each protocol.
		var hosts = new[]
		{
			new RemoteHostSettings { Transport = TransportType.SSH, UserName = "u", HostName = "h:22" },
			new RemoteHostSettings { Transport = TransportType.Vagrant, UserName = "vagrant", HostName = "box" },
			new RemoteHostSettings { Transport = TransportType.ManagedVM, UserName = "hyperv", HostName = "vm1" },
			new RemoteHostSettings { Transport = TransportType.LinuxSubsystem, HostName = "Ubuntu" },
		};
		// The form is scheme, '-', transport, "://", then user and '@' if a user is set, then
		// host.
		Assert.Equal(new[] { "git-ssh://u@h:22", "git-vagrant://vagrant@box", "git-vm://hyperv@vm1", "git-lxss://Ubuntu" }, hosts.Select(h => h.GetURLQualifier("git")));
		foreach (var h in hosts)
		{
			// Parsing a qualifier plus a path gives equal settings, with the rest returned as the
			// path.
			Assert.Equal(h, RemoteHostSettings.TryParseURL("git", h.GetURLQualifier("git") + "/src/a.c", out var path));
			Assert.Equal("/src/a.c", path);
		}
		Assert.Null(RemoteHostSettings.TryParseURL("svn", "git-ssh://u@h/x", out _));
		// Alias has no URL form and throws.
		Assert.Throws<Exception>(() => new RemoteHostSettings { Transport = TransportType.Alias, HostName = "x" }.GetURLQualifier("git"));

		// Prompt: ">" on a local directory, "$ " on a target.
		Assert.Equal(">", new Workspace().PromptFor(new DocumentPath("/tmp")));
		Assert.Equal("$ ", new Workspace().PromptFor(new DocumentPath("/tmp", "target")));

		// Key chords from key presses, parsed back from text.
		var chord = new InputEventArgs.KeyPressEventArgs(PortableKeyCode.F5, PortableKeyModifiers.Control | PortableKeyModifiers.Shift).ToKeyChord();
		Assert.Equal("Ctrl+Shift+F5", chord.ToString());
		// Parse ignores case, spaces and modifier order.
		Assert.Equal(chord, KeyChord.Parse("shift + ctrl+F5"));
		Assert.Equal(OperatingSystem.IsMacOS() ? " (⌃+⇧F5)" : " (Ctrl+Shift+F5)", chord.DescriptionSuffix);
		// An unknown key name gives a chord without a key rather than throwing.
		Assert.False(KeyChord.Parse("Ctrl+NoSuchKey").HasKey);

		// Output lines from UTF-8 chunks: CR LF split over reads, a character split over reads.
		var reader = new LineReader();
		var bytes = Encoding.UTF8.GetBytes("ab\r\n\x1b[31mcd\x1b[0m\r\n\né");
		// The 20 bytes go in as 3, 16 and 1. The first read ends between CR and LF. The second
		// ends after the first of the two bytes of "é", which is held back until the third read.
		var lines = reader.Feed(bytes, 0, 3).Concat(reader.Feed(bytes, 3, bytes.Length - 4)).ToList();
		Assert.Equal("", reader.PartialLine);
		lines.AddRange(reader.Feed(bytes, bytes.Length - 1, 1));
		// Escape sequences stay in the lines, and the lone '\n' gives an empty line.
		Assert.Equal(new[] { "ab", "cd", "" }, lines.Select(EscapeSequenceParser.RemoveEscapeSequences));
		Assert.Equal("é", reader.PartialLine);
		// Removes OSC up to BEL and the charset selection ESC ( B.
		Assert.Equal("title ok", EscapeSequenceParser.RemoveEscapeSequences("\x1b]0;x\x07title\x1b(B ok"));
	}

	// A real process whose exit is asked for only once it is disposed, noting the thread that asks.
	class WatchedProcess : IStreamPair
	{
		readonly ProcessStreamPair _Process;
		readonly ManualResetEventSlim _Disposed = new ManualResetEventSlim();
		/// <summary>
		/// Volatile so the test thread sees the write made on the host's thread.
		/// </summary>
		public volatile Thread Waiter;
		public WatchedProcess(ProcessStreamPair process) => _Process = process;
		public CommandStartInfo Info => _Process.Info;
		public System.IO.Stream Input => _Process.Input;
		public System.IO.Stream Output => _Process.Output;
		public void Write(ViewSize size) => _Process.Write(size);
		/// <summary>
		/// Blocks until disposed, so the host's waiting thread stays here until the command is
		/// interrupted.
		/// </summary>
		public int? Read(int timeout) { Waiter = Thread.CurrentThread; _Disposed.Wait(); return _Process.Read(timeout); }
		public void Dispose() { _Process.Dispose(); _Disposed.Set(); }
	}

	[Fact]
	public void CommandHostInterruptsTheRunningCommandForANewOne()
	{
		var host = new CommandHost(new QueueContext());
		var events = new List<CommandEvent>();
		// Both the interrupted command and the new one must complete.
		var completed = new CountdownEvent(2);
		host.Received += (s, e) =>
		{
			lock (events)
				events.Add(e);
			if (e is CommandEvent.CompletedEvent)
				completed.Signal();
		};
		var sleeper = new WatchedProcess(new ProcessStreamPair(new BatchCommand("sleep 30", default, null)));
		host.BeginCommand(sleeper);
		Assert.True(SpinWait.SpinUntil(() => sleeper.Waiter != null, 20000));
		// Values may refer to the inherited environment and to earlier values: $NAME, ${NAME} and %NAME%.
		var env = Env(" GREETING = hello world ", "PATH=$PATH:/nowhere", "WHO=${GREETING}, %GREETING%");
		host.BeginCommand(new ProcessStreamPair(new BatchCommand("printf %s \"$WHO\"; ls -d /", default, env)));
		Assert.True(completed.Wait(20000));
		// The interrupted command's thread waiting for its exit ends.
		Assert.True(sleeper.Waiter.Join(20000));
		lock (events)
		{
			var interrupted = events.OfType<CommandEvent.CompletedEvent>().First();
			Assert.True(interrupted.Interrupted);
			// The interrupted command completes first, with Interrupted set and exit code -1.
			Assert.Equal(-1, interrupted.ExitCode);
			// The "/\n" from ls shows ls is still found on the extended PATH.
			Assert.Equal("hello world, hello world/\n", string.Concat(events.OfType<CommandEvent.OutputEvent>().Select(o => o.Text)));
			Assert.Equal(0, events.OfType<CommandEvent.CompletedEvent>().Last().ExitCode);
		}
		host.Dispose();
	}

	static string TempDir(params string[] entries)
	{
		// A fresh GUID name keeps directories apart. Names ending in '/' become directories; the
		// others become empty files, with their parent directories created.
		var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dravidor-terminal-" + Guid.NewGuid().ToString("N"));
		foreach (var e in entries)
			if (e.EndsWith("/"))
				System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, e));
			else
			{
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.Combine(dir, e)));
				System.IO.File.WriteAllText(System.IO.Path.Combine(dir, e), "");
			}
		return dir;
	}

	static ModifiedEnvirionment Env(params string[] lines)
	{
		var env = new ModifiedEnvirionment();
		env.Records.AddRange(lines.Select(ModifiedEnvirionment.Record.FromString));
		return env;
	}

	// The directory's entries, and on the first word also the programs on PATH (from the environment set).
	[Fact]
	public void CommandSuggestionProviderListsEntriesAndPrograms()
	{
		var work = TempDir("src/", "b.c", "my file.c");
		var bin = TempDir("mytool", "lib/");
		var bin2 = TempDir("other");
		try
		{
			var provider = new CommandSuggestionProvider();
			var entries = provider.GetItems(new CommandSnapshot(new DocumentPath(work), null, null, ItemOptions.None));
			// Names with spaces are listed as they are; quoting is left to the completion
			// committer.
			Assert.Equal(new[] { "b.c:File", "my file.c:File", "src:Directory" }, entries.Select(e => e.Text + ":" + e.Kind));

			// PATH=${EXTRA}:<bin> is expanded with the set's earlier variables; PATH's subdirectories are not suggested.
			var env = Env("EXTRA=" + bin2, "PATH=${EXTRA}" + System.IO.Path.PathSeparator + bin);
			// Read | Write marks the first word. Files in the directory become commands, and the
			// programs of both PATH entries join them; lib does not.
			var commands = provider.GetItems(new CommandSnapshot(new DocumentPath(work), env, null, ItemOptions.Read | ItemOptions.Write));
			Assert.Equal(new[] { "b.c:Command", "my file.c:Command", "mytool:Command", "other:Command", "src:Directory" }, commands.Select(e => e.Text + ":" + e.Kind));

			// "cd": directories only.
			Assert.Equal(new[] { "src" }, provider.GetItems(new CommandSnapshot(new DocumentPath(work), null, null, ItemOptions.Execute)).Select(e => e.Text));
		}
		finally
		{
			System.IO.Directory.Delete(work, true);
			System.IO.Directory.Delete(bin, true);
			System.IO.Directory.Delete(bin2, true);
		}
	}

	// On Windows only executables count as commands, case-insensitively, and Hidden drops their extension on PATH.
	[Fact]
	public void CommandSuggestionProviderKeepsWindowsExecutables()
	{
		var work = TempDir("Run.BAT", "notes.txt");
		var bin = TempDir("tool.exe", "readme.md");
		var savedMode = Comparers.ActiveMode;
		// AccessMode.None gives the Windows rules. The static is restored in finally for the rest
		// of the collection.
		Comparers.ActiveMode = AccessMode.None;
		try
		{
			var provider = new CommandSuggestionProvider();
			Assert.False(provider.IsVisible);
			var env = Env("PATH=" + bin);
			var flags = ItemOptions.Read | ItemOptions.Write | ItemOptions.Hidden;
			// Run.BAT counts despite its upper case, and notes.txt and readme.md are dropped.
			// tool.exe on PATH shows as "tool".
			Assert.Equal(new[] { "Run.BAT", "tool" }, provider.GetItems(new CommandSnapshot(new DocumentPath(work), env, null, flags)).Select(e => e.Text));
		}
		finally
		{
			Comparers.ActiveMode = savedMode;
			System.IO.Directory.Delete(work, true);
			System.IO.Directory.Delete(bin, true);
		}
	}

	static EditorDocument CommandLine(string text)
	{
		var doc = new EditorDocument(null, new TextBuffer(text), false, null, null);
		((ICaretTracker)doc).CaretPosition = new SourceCoordinates(0, text.Length);
		return doc;
	}

	// The chosen name replaces the word at the caret, after its directory, quoted as the shell needs.
	[Fact]
	public void CompletionCommitterQuotesNamesWithSpaces()
	{
		string Commit(string line, bool unixPaths, string name)
		{
			var doc = CommandLine(line);
			var word = StringTools.TokenizeCommandLine(line, unixPaths).Last();
			new CompletionCommitter(line, new SourceCoordinates(0, line.Length), word, doc, unixPaths).CommitCompletion(name);
			return ((IEditorSession)doc).Document.GetNames(false)[0];
		}

		// Unix paths escape the space and Windows paths quote the whole word. An open quote is
		// continued, and an already escaped space is kept.
		Assert.Equal(@"cat src/my\ file.c", Commit("cat src/my", true, "my file.c"));
		Assert.Equal("cat \"src\\my file.c\"", Commit(@"cat src\my", false, "my file.c"));
		Assert.Equal("cat \"my dir/a b\"", Commit("cat \"my dir/a", true, "a b"));
		Assert.Equal(@"cat a\ b/c", Commit(@"cat a\ b/", true, "c"));
	}

	// The environment set editor adds and clones environments and edits NAME=value text (removing asks through
	// AppHost's message box, which needs WPF).
	[Fact]
	public void EnvironmentSetEditsEnvironments()
	{
		var dev = new NamedEnvironment { Name = "dev" };
		dev.Records.Add(ModifiedEnvirionment.Record.FromString("A=1"));
		var set = new EnvironmentSet(new[] { dev });
		set.AddEnvironment();
		set.CloneEnvironment(set.Environments[0]);
		// With one environment present, the new one is named "Env #2". The clone takes its
		// source's name with " - Clone" and becomes selected.
		Assert.Equal(new[] { "dev", "Env #2", "dev - Clone" }, set.Environments.Select(e => e.Name));
		Assert.Equal("A=1" + Environment.NewLine, set.Environments[2].VariablesAsText);
		Assert.Same(set.Environments[2], set.SelectedEnvironment);
		Assert.True(set.IsUnsaved);

		var item = set.Environments[0];
		Assert.Equal("A=1" + Environment.NewLine, item.VariablesAsText);
		// Blank lines are skipped, names and values are trimmed, and "EMPTY" with no '=' gets an
		// empty value. Only the first '=' splits, so B keeps "x=y".
		item.VariablesAsText = " A = 2 \nPATH=/bin:${PATH}\n\nEMPTY\n";
		item.EditMode = EnvironmentSet.EnvironmentEditMode.List;
		// The filter matches "PATH" ignoring case.
		item.VariableFilter = "path";
		Assert.Equal(new[] { "PATH = /bin:${PATH}" }, item.FilteredVariables.Select(v => v.ToString()));
		item.AddVariable();
		item.SelectedVariable.Name = "B";
		item.SelectedVariable.Value = "x=y";
		item.Name = "devel";
		set.MarkSaved();
		Assert.False(set.IsUnsaved);

		var saved = set.ToNamedEnvironments();
		// The editor's first item writes back into the same NamedEnvironment it was built from.
		Assert.Same(dev, saved[0]);
		Assert.Equal("devel", dev.Name);
		Assert.Equal(new[] { "A=2", "PATH=/bin:${PATH}", "EMPTY=", "B=x=y" }, dev.Records.Select(r => r.ToString()));
	}

	// The terminal window's "Terminal.Other" target: a command of its own and the Search command set it implements.
	[PropertyName("Terminal.Other")]
	class ShortcutTarget : Dravidor.ObjectSystem.ISystematicCommandTargetWithNewCommands, ZalmeZa.Parsing.ISearchCommandTarget
	{
		public readonly List<string> Calls = new List<string>();

		[Dravidor.ObjectSystem.VisibleCommand("Clear Output", HideFromMenu = true)]
		public void ClearOutput(IMessageSender e) => Calls.Add("clear");
		public void Find(IMessageSender e, bool replaceMode) => Calls.Add("find " + replaceMode);
		public void GoToNextMatch(IMessageSender e, bool backwards) => Calls.Add("next " + backwards);
	}

	[Fact]
	public void KeyboardShortcutsRunTheBoundCommandsOfRegisteredTargets()
	{
		var manager = new ProgramDocumentManager(null);
		// Built over the first manager, the second one shares its shortcut table.
		var shortcuts = new ProgramDocumentManager(null, manager, "/tmp").KeyboardShortcuts;
		Assert.Same(manager.KeyboardShortcuts, shortcuts);
		var target = new ShortcutTarget();
		shortcuts.RegisterCommandTarget(manager, target, DispatchMode.Default);
		// Each command is named by its target's PropertyName or command set plus the command's
		// name. The Search commands come from ISearchCommandTarget.
		Assert.Equal(new[] { "Search.Find...", "Search.Next Match", "Search.Previous Match", "Search.Replace...", "Terminal.Other.Clear Output" }, shortcuts.Commands.OrderBy(c => c, StringComparer.Ordinal));

		shortcuts.Bind(new KeyChord(PortableKeyModifiers.Control, PortableKeyCode.L), "Terminal.Other.Clear Output");
		shortcuts.Bind(new KeyChord(PortableKeyModifiers.Control, PortableKeyCode.H), "Search.Replace...");
		shortcuts.Bind(new KeyChord(PortableKeyModifiers.Shift, PortableKeyCode.F3), "Search.Previous Match");
		// This command is offered by no registered target, so the chord doesn't match.
		shortcuts.Bind(new KeyChord(PortableKeyModifiers.Control, PortableKeyCode.K), "Terminal.Navigation.Go To Root Directory");
		var session = manager.KeyboardShortcuts.BeginKeyboardShortcutSession(this);
		Assert.True(session.Match(new KeyChord(PortableKeyModifiers.Control, PortableKeyCode.L)));
		Assert.True(session.Match(new KeyChord(PortableKeyModifiers.Control, PortableKeyCode.H)));
		Assert.True(session.Match(new KeyChord(PortableKeyModifiers.Shift, PortableKeyCode.F3)));
		Assert.False(session.Match(new KeyChord(PortableKeyModifiers.None, PortableKeyCode.L)));
		Assert.False(session.Match(new KeyChord(PortableKeyModifiers.Control, PortableKeyCode.K)));
		session.Dispose();
		// A disposed session matches nothing and runs nothing.
		Assert.False(session.Match(new KeyChord(PortableKeyModifiers.Control, PortableKeyCode.L)));
		// Ctrl+H ran Replace ("find True") and Shift+F3 ran Previous Match ("next True").
		Assert.Equal(new[] { "clear", "find True", "next True" }, target.Calls);
	}
}
