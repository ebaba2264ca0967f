using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardaTec.Terminal;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>A request to show a file in the program's editor (at a position, if given).</summary>
public class NavigationRequestEventArgs : EventArgs
{
	public readonly DocumentPath Path;
	public readonly SourceCoordinates? Position;

	public NavigationRequestEventArgs(DocumentPath path, SourceCoordinates? position)
	{
		Path = path;
		Position = position;
	}
}

/// <summary>
/// The program's own workspace, given to the tool windows as <see cref="IWorkspace2"/> (terminal) and
/// <see cref="IWorkspace"/> (search and symbol results). Commands run as local processes; files to show go out
/// through <see cref="NavigationRequested"/> (the main window opens them in the editor); preferences live in
/// the settings file the workspace is given. The program runs without an IDE: no IDE plug-ins, no extra
/// finished-command actions, and errors imported from the terminal are kept in <see cref="ErrorList"/>.
/// </summary>
public class ProgramWorkspace : IWorkspace2, IWorkspace
{
	readonly FileSettings2 _Settings;
	readonly List<ItemGroup> _ErrorList = new List<ItemGroup>();
	DocumentPath _ActiveDocument;

	public ProgramWorkspace(FileSettings2 settings)
	{
		_Settings = settings;
		Tag = new WorkspaceTag(settings);
	}

	/// <summary>The program's folder under the user's application data.</summary>
	public static string DataFolder(string appName) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);

	/// <summary>The settings file kept in the program's data folder.</summary>
	public static ProgramWorkspace CreateDefault(string appName)
	{
		var dir = DataFolder(appName);
		Directory.CreateDirectory(dir);
		return new ProgramWorkspace(new FileSettings2(Path.Combine(dir, "Settings.txt"), true));
	}

	public WorkspaceTag Tag { get; }

	/// <summary>Raised for every file the tool windows want to see in the editor. The main window subscribes.</summary>
	public event EventHandler<NavigationRequestEventArgs> NavigationRequested;

	/// <summary>Raised when the terminal imports the errors of a command (<see cref="Apply"/>).</summary>
	public event EventHandler ErrorListChanged;

	public event EventCallback<IWorkspace2, TerminalEventArgs> Changed;

	public IPool<GlobalSmartTerminalPreferences> Preferences => _Settings.Rent<GlobalSmartTerminalPreferences>();

	/// <summary>The code outline's settings, in the same settings file.</summary>
	public IPool<SemanticOutlinePreferences> OutlinePreferences => _Settings.Rent<SemanticOutlinePreferences>();

	/// <summary>The document shown in the editor (the last one navigated to, or what the main window sets).</summary>
	public DocumentPath Root => _ActiveDocument;

	public DocumentPath ActiveDocument
	{
		get => _ActiveDocument;
		set => _ActiveDocument = value;
	}

	public IStreamPair Open(CommandWithEnvironment command)
	{
		// Commands run only on this computer; any command whose directory has a target throws
		// instead of starting a process.
		var target = command.Command.CurrentDirectory.TargetID;
		if (target != null)
			throw new NotSupportedException("Commands can only run on this computer, not on " + target);
		var process = new ProcessStreamPair(command.Command);
		// The terminal size is written to the process before the pair is handed to the terminal.
		process.Write(command.TerminalSize);
		return process;
	}

	public void Navigate(DocumentPath path, SourceCoordinates? position = default)
	{
		// The active document is set before the event is raised, so handlers that read Root or
		// ActiveDocument already see the new path.
		_ActiveDocument = path;
		NavigationRequested?.Invoke(this, new NavigationRequestEventArgs(path, position));
	}

	/// <summary>Locate (search and symbol results): a negative line opens the file without moving the caret.</summary>
	public void Locate(DocumentPath path, int line, int column)
	{
		Navigate(path, line < 0 ? default(SourceCoordinates?) : new SourceCoordinates(line, Math.Max(column, 0)));
	}

	/// <summary>Shows a text (a command's output) as a document: saved as "title.txt" in the temporary folder and opened.</summary>
	public void Rename(string text, string title)
	{
		// Each character that is not allowed in a file name becomes '_', so "a/b" is saved as
		// "a_b.txt". The same title overwrites the earlier file.
		var name = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
		var dir = Path.Combine(Path.GetTempPath(), "Dravidor");
		Directory.CreateDirectory(dir);
		var file = Path.Combine(dir, name + ".txt");
		File.WriteAllText(file, text);
		Navigate(new DocumentPath(file), null);
	}

	/// <summary>The command completion for a directory of this computer; none for a remote target.</summary>
	public IFlagsProvider Lookup(DocumentPath path)
	{
		// An invalid path also gets no completion.
		if (!path.IsValid || path.TargetID != null)
			return null;
		return new CommandSuggestionProvider();
	}

	/// <summary>Reads GCC/Clang messages out of the output of a command, with relative paths taken from its directory.</summary>
	public ParserPipeline Parse(BatchCommand command)
	{
		var set = GccOutputParsers.CreateExtensionSet();
		return new ParserPipeline(set.Providers, set.Finders, new DirectoryResolver(command.CurrentDirectory));
	}

	class DirectoryResolver : IPathResolver3
	{
		readonly DocumentPath _Directory;
		public DirectoryResolver(DocumentPath directory) => _Directory = directory;
		/// <summary>
		/// Relative paths in compiler messages are joined to the command's directory. Without a
		/// valid directory the path is used as written.
		/// </summary>
		public DocumentPath Resolve(string path) => _Directory.IsValid ? _Directory.CombineWithComponent(path) : new DocumentPath(path);
	}

	public IReadOnlyList<ItemGroup> ErrorList => _ErrorList;

	public virtual void Apply(ItemGroup group)
	{
		// The error list holds one group per name: a new group replaces the old one of that name
		// and moves to the end.
		_ErrorList.RemoveAll(g => g.Name == group.Name);
		_ErrorList.Add(group);
		ErrorListChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Plug-ins of a host IDE: the program has none.</summary>
	public virtual IProjectDocument[] Plugins => new IProjectDocument[0];

	/// <summary>Actions a host IDE adds to a finished command: the program adds none.</summary>
	public virtual void Collect(IResultSource source, List<INode> nodes)
	{
	}

	/// <summary>Tells the terminal that <see cref="Plugins"/> changed.</summary>
	protected void RaisePluginsChanged()
	{
		Changed?.Invoke(this, new TerminalEventArgs.SessionEventArgs());
	}

	/// <summary>Whether the path is a file or directory of this computer.</summary>
	public bool Exists(DocumentPath path)
	{
		// Remote paths are never reported as existing.
		return path.IsValid && path.TargetID == null && (File.Exists(path.FullPath) || Directory.Exists(path.FullPath));
	}

	/// <summary>Removes "." and ".." components (as left by <see cref="DocumentPath.CombineWithComponent"/>), keeping the separator style.</summary>
	public DocumentPath Normalize(DocumentPath path)
	{
		if (!path.IsValid)
			return path;
		var full = path.FullPath;
		// A backslash anywhere, or a drive letter such as "C:", selects '\\'; any other path is
		// joined with '/'.
		char separator = full.IndexOf('\\') >= 0 || (full.Length >= 2 && full[1] == ':') ? '\\' : '/';
		var parts = full.Split('/', '\\');
		var result = new List<string>();
		for (int i = 0; i < parts.Length; i++)
		{
			var part = parts[i];
			// Empty components from doubled or trailing separators are dropped, and so is ".". The
			// exception is the second empty part of a leading "//", which is kept when more parts
			// follow, so "//server/share" stays intact.
			if (i > 0 && ((part == "" && !(i == 1 && parts[0] == "" && parts.Length > 2)) || part == "."))
				continue;
			// ".." never removes the first component (root or drive): "C:\\a\\..\\..\\b" gives
			// "C:\\b".
			if (part == ".." && result.Count > 1)
				result.RemoveAt(result.Count - 1);
			else if (part != "..")
				result.Add(part);
		}
		var text = string.Join(separator.ToString(), result);
		// A lone root would join to "" or "C:", so the separator is added back, giving "/" or
		// "C:\\".
		if (result.Count == 1 && (text == "" || text.EndsWith(":")))
			text += separator;
		return new DocumentPath(text, path.TargetID);
	}

	/// <summary>Lets the user pick a file, starting in the given directory; an invalid path when cancelled.</summary>
	public DocumentPath Resolve(DocumentPath path, string name, AppHost host)
	{
		var dialog = new Microsoft.Win32.OpenFileDialog { Title = name, CheckFileExists = true };
		// The start folder is used only when it is an existing local directory.
		if (path.IsValid && path.TargetID == null && Directory.Exists(path.FullPath))
			dialog.InitialDirectory = path.FullPath;
		// ShowDialog returns a nullable bool, so a closed dialog counts the same as Cancel.
		if (dialog.ShowDialog() != true)
			return default(DocumentPath);
		return new DocumentPath(dialog.FileName);
	}
}
