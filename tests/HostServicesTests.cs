using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dravidor.ObjectSystem;
using GardaTec.Terminal;
using MeldeTia;
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public class HostServicesTests
{
	static string NewDir()
	{
		// Folders made here are not deleted by these tests.
		var dir = Path.Combine(Path.GetTempPath(), "dravidor-host-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void OpenRunsTheCommandThroughCommandHost()
	{
		IWorkspace2 workspace = new ProgramWorkspace(null);
		var host = new CommandHost(new TerminalTests.QueueContext());
		var output = "";
		CommandEvent.CompletedEvent done = null;
		var completed = new ManualResetEventSlim();
		host.Received += (s, e) =>
		{
			if (e is CommandEvent.OutputEvent o)
				output += o.Text;
			else if (e is CommandEvent.CompletedEvent c)
			{
				done = c;
				completed.Set();
			}
		};

		// This needs a POSIX sh; "hi\n" and exit code 2 show both the output and the exit status
		// come through.
		var command = new BatchCommand("sh -c 'echo hi; exit 2'", new DocumentPath(NewDir()), null);
		host.BeginCommand(workspace.Open(new CommandWithEnvironment(command, new ViewSize())));
		// The time limit makes a hung command fail the test instead of hanging it.
		Assert.True(completed.Wait(20000));
		Assert.Equal("hi\n", output);
		Assert.Equal(2, done.ExitCode);
		host.Dispose();

		// A command for a remote target isn't run here.
		Assert.Throws<NotSupportedException>(() => workspace.Open(new CommandWithEnvironment(new BatchCommand("ls", new DocumentPath("/", "box"), null), new ViewSize())));
	}

	[Fact]
	public void CdPathsAreNormalizedAndExistOnlyHere()
	{
		var workspace = new ProgramWorkspace(null);
		// The component is appended first and the result normalized; the target travels with the
		// path.
		DocumentPath Cd(string from, string to, string target = null) => workspace.Normalize(new DocumentPath(from, target).CombineWithComponent(to));

		Assert.Equal("/home/u/src", Cd("/home/u/work", "../src/.").FullPath);
		// Going above the root stops at the root: "/home" plus "../../.." gives "/".
		Assert.Equal("/", Cd("/home", "../../..").FullPath);
		// Drive paths keep backslashes, and ".." from "C:\a" stops at "C:\".
		Assert.Equal("C:\\b", Cd("C:\\a", "..\\b").FullPath);
		Assert.Equal("C:\\", Cd("C:\\a", "..").FullPath);
		// Remote paths are normalized in the same way, and the trailing slash is dropped.
		var remote = Cd("/opt/x", "../y/", "box");
		Assert.Equal(new DocumentPath("/opt/y", "box"), remote);

		var dir = NewDir();
		Assert.True(workspace.Exists(new DocumentPath(dir)));
		// A remote path neither exists nor looks up here, even when the same folder exists
		// locally.
		Assert.False(workspace.Exists(new DocumentPath(dir, "box")));
		Assert.False(workspace.Exists(new DocumentPath(Path.Combine(dir, "none"))));
		Assert.NotNull(workspace.Lookup(new DocumentPath(dir)));
		Assert.Null(workspace.Lookup(new DocumentPath(dir, "box")));
	}

	[Fact]
	public void NavigationGoesToTheMainWindow()
	{
		var workspace = new ProgramWorkspace(null);
		var requests = new List<NavigationRequestEventArgs>();
		workspace.NavigationRequested += (s, e) => requests.Add(e);

		((IWorkspace)workspace).Locate(new DocumentPath("/src/a.c"), 4, 2);
		((IWorkspace)workspace).Locate(new DocumentPath("/src/b.c"), -1, -1);
		// Locate with -1, -1 sends a request with no position.
		Assert.Equal(new SourceCoordinates(4, 2), requests[0].Position.Value);
		Assert.Null(requests[1].Position);
		// Root follows the last file that was located.
		Assert.Equal("/src/b.c", workspace.Root.FullPath);

		// A command's output shown as a document: a text file opened in the editor.
		workspace.Rename("line 1\nline 2", "make: all - Output");
		Assert.EndsWith(" all - Output.txt", requests[2].Path.FullPath);
		Assert.Equal("line 1\nline 2", File.ReadAllText(requests[2].Path.FullPath));

		// Documents opened through the document manager, also from a folder.
		var dir = NewDir();
		var documents = new ProgramDocumentManager(workspace);
		var doc = documents.OpenDocument("/src/c.c");
		Assert.Same(documents, ((ProgramDocumentManager)doc).Parent);
		documents.OpenFolder(dir).Open("d.c");
		// The first three requests come from the two Locate calls and the Rename.
		Assert.Equal(new[] { "/src/c.c", Path.Combine(dir, "d.c") }, requests.Skip(3).Select(r => r.Path.FullPath));
		// Opening a folder that doesn't exist throws instead of returning an empty folder.
		Assert.Throws<DirectoryNotFoundException>(() => documents.OpenFolder(Path.Combine(dir, "none")));
	}

	[Fact]
	public void TerminalPreferencesLiveInTheSettingsFile()
	{
		var path = Path.Combine(NewDir(), "Settings.txt");
		var workspace = new ProgramWorkspace(new FileSettings2(path, true));
		var prefs = workspace.Preferences;
		Assert.True(prefs.Current.ShowDirectoryContentsPanel);
		// A change made through Acquire is written to the settings file by Clear; a new workspace
		// on the same file reads false.
		prefs.Acquire().ShowDirectoryContentsPanel = false;
		prefs.Clear();

		var again = new ProgramWorkspace(new FileSettings2(path, true));
		Assert.False(again.Preferences.Current.ShowDirectoryContentsPanel);
	}

	[Fact]
	public void ErrorsOfACommandAreParsedAndKeptInTheErrorList()
	{
		var dir = NewDir();
		var workspace = new ProgramWorkspace(null);
		// A relative file name in a message resolves against the command's folder: "main.c"
		// becomes dir/main.c.
		var pipeline = workspace.Parse(new BatchCommand("make", new DocumentPath(dir), null));
		var messages = new List<RangedMessage>();
		pipeline.ResultProduced += messages.Add;
		pipeline.ResolveToken(0, "main.c:3:5: error: 'x' undeclared (first use in this function)");
		// Messages are checked only after FinishActiveMatch ends the current match.
		pipeline.FinishActiveMatch();
		var message = Assert.Single(messages).Message;
		Assert.Equal(Path.Combine(dir, "main.c"), message.Location.File.FullPath);

		int changes = 0;
		workspace.ErrorListChanged += (s, e) => changes++;
		// Applying the same group twice raises the event each time but replaces the group's
		// entries, so the list still holds one message.
		workspace.Apply(new ItemGroup("make", ToggleState2.On, messages));
		workspace.Apply(new ItemGroup("make", ToggleState2.On, messages));
		Assert.Equal(2, changes);
		Assert.Single(workspace.ErrorList);
	}

	[PropertyName("Test")]
	class CommandTarget : ISystematicCommandTarget
	{
		public IMessageSender Sender;
		[VisibleCommand("Run")]
		public void Run(IMessageSender e) => Sender = e;
	}

	// The program's component host, given to the nodes of its document manager: statuses reach the status line,
	// exceptions the program's report, and a command message the command of that name on the target node.
	[Fact]
	public void ComponentHostReportsToTheStatusLineAndTheProgram()
	{
		var status = new OperationStatusReporter();
		var errors = new List<Exception>();
		var documents = new ProgramDocumentManager(new ProgramWorkspace(null), data: new ProgramComponentHost(status, errors.Add));
		var dir = NewDir();
		var volumes = new SymbolVolumeFiles(Path.Combine(dir, "index"));
		// A volume file that isn't an index makes loading fail. The error reaches the program
		// wrapped with its cause, and the status line still gets the timing.
		File.WriteAllText(volumes.GetVolumePath(0), "not a symbol index");
		using (var cache = new SymbolCache(documents, new FileTimestamps(), volumes))
		{
			new ProgramSymbolSearch(cache, new CCodeModel(), dir, "main").Refresh();
			Assert.Equal("failed to load volume #0", Assert.Single(errors).Message);
			Assert.NotNull(errors[0].InnerException);
			Assert.Matches(@"^Symbols of .* - \d+ms$", ((OperationStatusReporter.StatusBase.Progress)status.Status).Message);

			var target = new CommandTarget();
			documents.KeyboardShortcuts.RegisterCommandTarget(documents, target, DispatchMode.Default);
			var sender = cache.GetMessageSender();
			// "Test.Run" is the PropertyName of the target and its VisibleCommand; the command
			// receives the sender itself.
			sender.Send(documents, "Test.Run", null);
			Assert.Same(sender, target.Sender);
		}
	}

	// (The result nodes themselves live in the WPF window class, which doesn't load here.)
	[Fact]
	public void SearchInAFileGivesOneFragmentPerMatch()
	{
		var file = Path.Combine(NewDir(), "a.c");
		File.WriteAllText(file, "int x;\nx = X + 1;\n");
		var op = ResultSetOperation.FindInFile(new DocumentPath(file), "x");
		Assert.Equal(new[] { (0, 4), (1, 0), (1, 4) }, op.GetSegments().Select(f => (f.Line, f.StartOffset)));
		// Text is the whole line, while SpanText is the match in its original case.
		Assert.Equal("x = X + 1;", op.GetSegments()[2].Text);
		Assert.Equal("X", op.GetSegments()[2].SpanText);
	}
}
