/*
 * Reads and writes an indentation-based settings text format as a tree of sections and settings,
 * and also holds several helpers: a command-line option parser, attributes, a shutdown callback
 * registry, a value-or-error struct, progress extensions, a staged task model with throttled UI
 * updates, and a directory path type. SettingsReader walks the lines once with a shared line
 * cursor. It recurses into a child section at each 'name:' line and returns when the indentation
 * drops. WriteItems produces the same layout back, so a saved document reloads into the same tree.
 * CopyItems does both plain copying and Diff, which keeps only the settings that differ from a
 * baseline. StagedTask buffers log entries and progress under locks and publishes them when its
 * throttle flushes, and each Stage3 reports its status changes back to its task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;
using MeldeTia;



/// <summary>
/// Represents a structure of hierarchical settings in plain text format.
/// </summary>
public class SettingsDocument
{
	/// <summary>
	/// The tree root. Every constructor creates it and SettingsReader.Read fills it directly, so it
	/// is never null.
	/// </summary>
	private readonly SettingSection rootSection;
	public VirtualFolder Root { get { return rootSection; } }

	/// <summary>
	/// Case sensitivity is fixed at construction and passed down to each section the reader
	/// creates.
	/// </summary>
	public SettingsDocument(bool caseInsensitive = false) { rootSection = new SettingsDocument.SettingSection(caseInsensitive, null); }

	/// <summary>
	/// Writes entries recursively. Each setting becomes one line, and an entry that is an
	/// ISymbolSet becomes a 'name:' header followed by its own entries one indent level deeper.
	/// Entries that are neither produce no output.
	/// </summary>
	private void WriteItems(System.Collections.Generic.IEnumerable<IPathHolder> items, IndentedWriter writer, ScanOptions options)
	{
	// With IgnoreCase set, the entries at each level are sorted by path using ordinal
	// case-insensitive comparison, so 'b', 'A', 'c' are written as A, b, c. Otherwise they keep
	// the order that Entries yields.
	if ((options & ScanOptions.IgnoreCase) != 0)
		items = items.OrderBy((item => item.Path), System.StringComparer.OrdinalIgnoreCase);
	foreach (var item in items)
	{
	// Entries with a null or empty path are skipped and produce no line.
	if (string.IsNullOrEmpty(item.Path))
		continue;
	var setting = item as Setting;
	if (setting != null)
		setting.WriteSetting(writer);
	else
	{
	var symbolSet = item as ISymbolSet;
	if (symbolSet != null)
	{
	writer.AppendLine(item.Path + ":");
	// The indent scope is disposed after the children, so the siblings that follow return to this
	// level. The reader relies on that drop in indentation to end the section.
	using (writer.Indent())
		WriteItems(symbolSet.Entries, writer, options);
	}
	}
	}
	}
	/// <summary>
	/// All items are appended to the writer before anything is written to the stream.
	/// </summary>
	public void WriteTo(System.IO.Stream stream, ScanOptions options = ScanOptions.None, string comment = null)
	{
		IndentedWriter writer = new IndentedWriter();
		// The comment is written as a '#' line in the first column, which the reader skips as a
		// comment.
		if (comment != null)
			writer.AppendLine("#" + comment);
		WriteItems(Root.Entries, writer, options);
		writer.WriteTo(stream);
	}

	/// <summary>
	/// FileMode.Create replaces an existing file, and the using block closes the stream even if
	/// writing throws.
	/// </summary>
	public void SaveToFile(string fileName, ScanOptions options = ScanOptions.None, string comment = null) { using (var stream = new FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write)) WriteTo(stream, options, comment); }
	/// <summary>
	/// Creates a new text setting with the specified value.
	/// </summary>
	/// <param name="isReference">Indicates that this value should be treated as a link to another setting.</param>
	public static PathNode CreateSetting(string value, bool isReference = false)
	{
		// A null value is rejected here; use CreateEmptySetting for a key without a value.
		return new SettingsDocument.Setting(value ?? throw new System.Exception("Missing setting value"), isReference);
	}
	/// <summary>
	/// Creates a new null setting.
	/// </summary>
	public static PathNode CreateEmptySetting() => new SettingsDocument.Setting(null, false);

	/// <summary>
	/// Reads all lines at once. fileName is kept only to label SettingsParseException errors, and
	/// the document is case-sensitive unless caseInsensitive is set.
	/// </summary>
	public static SettingsDocument LoadFile(string fileName, bool caseInsensitive = false) { string[] lines = File.ReadAllLines(fileName); return new SettingsDocument.SettingsReader(fileName, lines, caseInsensitive).Read(); }


	/// <summary>
	/// Adds the specified setting.
	/// </summary>
	public void SetValue(string key, string text) { Root.RegisterVirtualEntry<PathNode>(key, CreateSetting(text, false), VirtualFolder.ConflictPolicy.Strict); }

	/// <summary>
	/// Adds or overwrites the specified setting. If the value is null, nothing is changed.
	/// </summary>
	public void SetValueIfPresent(string key, string text) { if (text == null) return; Root.RegisterVirtualEntry<PathNode>(key, CreateSetting(text, false), VirtualFolder.ConflictPolicy.Overwrite); }

	/// <summary>
	/// Copies every entry of source into this document and overwrites settings with the same path;
	/// without a baseline nothing is filtered out.
	/// </summary>
	public void CopyFrom(SettingsDocument source) { CopyItems(source.Root, this.Root, null); }

	/// <summary>
	/// Walks source recursively and writes into target. When baseline is null, every setting is
	/// copied. Otherwise a setting is copied only if baseline lacks it or has a different
	/// IsReference flag or Value, and folders that end up empty are removed from target. Copied
	/// settings are clones, so the two documents share no Setting objects.
	/// </summary>
	private static void CopyItems(VirtualFolder source, VirtualFolder target, VirtualFolder baseline)
	{
	foreach (var item in source.Entries)
	{
	var folder = item as VirtualFolder;
	if (folder != null)
	{
	var targetFolder = target.GetOrCreateFolder(folder.Path);
	// If the baseline lookup yields null, the recursion below copies this whole subtree without
	// filtering.
	var baselineFolder = baseline?.FindItemByPath<VirtualFolder>(folder.Path, out _);
	CopyItems(folder, targetFolder, baselineFolder);
	// This applies only when a baseline is given: a folder whose settings all matched the baseline
	// leaves no empty header in the result.
	if (baseline != null && !targetFolder.Entries.Any()) target.RemoveItem(targetFolder.Path, targetFolder);
	}
	else if (item is Setting setting)
	{
	var baselineSetting = baseline?.FindItemByPath<Setting>(setting.Path, out _);
	// Values are compared as string contents. For example, baseline 'x = 1' against source 'x = 1'
	// is skipped, while 'x => 1' against 'x = 1' is copied because the reference flag differs.
	if (baselineSetting == null || baselineSetting.IsReference != setting.IsReference || baselineSetting.Value != setting.Value)
		target.RegisterVirtualEntry<Setting>(setting.Path, setting.Clone(), VirtualFolder.ConflictPolicy.Overwrite);
	}
	else
		throw new System.Exception("Don't know how to copy " + item);
	}
	}


	/// <summary>
	/// Returns a new case-sensitive document that holds the settings of this document that are
	/// missing from baseline or differ from it. Settings present only in baseline do not appear in
	/// the result.
	/// </summary>
	public SettingsDocument Diff(SettingsDocument baseline) { SettingsDocument result = new SettingsDocument(); CopyItems(this.Root, result.Root, baseline.Root); return result; }


	/// <summary>
	/// Section type used for the root and for each 'name:' block the reader finds.
	/// </summary>
	private class SettingSection : ListedVirtualFolder
	{
		public SettingSection(bool caseInsensitive, string name = null) : base(caseInsensitive, name) { }
		/// <summary>
		/// Adds a value setting to this section.
		/// </summary>
		public void AddValue(string key, string text, bool isReference = false) { AddTracked(key, new SettingsDocument.Setting(text, isReference)); }
	}

	/// <summary>
	/// Public view of a setting, used by SettingLinkResolver; SettingName returns the setting's
	/// Path.
	/// </summary>
	public interface ISetting { string SettingName { get; } string Value { get; set; } bool IsReference { get; set; } }
	private class Setting : PathNode, SettingsDocument.ISetting
	{
		private string value;
		private bool isReference;

		public string Value { get => this.value; set => this.value = value; }
		public bool IsReference { get => this.isReference; set => this.isReference = value; }
		public string SettingName { get => this.Path; }
		public SettingsDocument.Setting Clone() => new SettingsDocument.Setting(Value, IsReference);

		public Setting(string value, bool isReference = false) : base(null) { this.Value = value; this.IsReference = isReference; }
		/// <summary>
		/// Writes one line in the form the reader parses: a bare key for a null or empty value,
		/// 'key =&gt; value' for a reference, and 'key = value' otherwise. An empty string value is
		/// therefore read back as null.
		/// </summary>
		internal void WriteSetting(IndentedWriter writer)
		{
		if (string.IsNullOrEmpty(Value))
			writer.AppendLine(Path);
		else if (IsReference)
			writer.AppendLine(Path + " => " + Value);
		else
			writer.AppendLine(Path + " = " + Value);
		}
	}

	/// <summary>
	/// A single-use parser. lineIndex is a cursor shared by all recursive ReadSection calls and is
	/// never reset, so each instance can be read only once.
	/// </summary>
	private class SettingsReader
	{
		private string[] lines;
		private readonly bool caseInsensitive;
		private int lineIndex;
		private string fileName;
		public SettingsReader(string fileName, string[] lines, bool caseInsensitive) { this.fileName = fileName; this.lines = lines; this.caseInsensitive = caseInsensitive; }
		public SettingsDocument Read()
		{
			SettingsDocument document = new SettingsDocument(this.caseInsensitive);
			ReadSection(document.rootSection, null);
			return document;
		}
		/// <summary>
		/// Reads lines into section until the indentation shows the section has ended. The first
		/// content line fixes sectionIndent. Each later line must match it exactly; a shallower
		/// line returns to the caller without being consumed, so the parent looks at it again;
		/// anything else throws SettingsParseException. Example: for 'a:', then '  b = 1', then 'c
		/// = 2', the child fixes the indent '  ' and stops at 'c' because '  ' starts with '', and
		/// the root then reads 'c' at its own indent ''.
		/// </summary>
		void ReadSection(SettingsDocument.SettingSection section, string parentIndent)
		{
		string sectionIndent = null;
		while (lineIndex < lines.Length)
		{
		// Only trailing whitespace is trimmed, so a comment needs '#' in the first column; an
		// indented '#' line is parsed as a key.
		var line = lines[lineIndex].TrimEnd();
		if (line.Length == 0 || line[0] == '#')
		{
		lineIndex++;
		continue;
		}

		string indent = IndentUtils.GetLeadingWhitespace(line);
		if (sectionIndent == null)
		{
		// The first line of a child section must start with the header's indentation. For the
		// root, parentIndent is null and any indentation is accepted.
		if (!indent.StartsWith(parentIndent ?? ""))
			throw new SettingsParseException(fileName, lineIndex, "Inconsistent theme indent: " + line);

		// A first line at exactly the header's indentation means the section is empty, so the line
		// is left for the parent.
		if (indent == parentIndent && parentIndent != null)
		return; sectionIndent = indent;
		}
		else if (indent != sectionIndent)
		{
		// A shallower line, one whose indent is a prefix of sectionIndent, closes this section.
		// Any other mismatch throws, for example tabs where spaces were used, or a deeper line
		// that follows a setting.
		if (sectionIndent.StartsWith(indent))
		return;
		throw new SettingsParseException(fileName, lineIndex, "Inconsistent line indent: " + line);
		}
		var content = line.Substring(indent.Length);
		// The cursor moves past this line before any recursion, so a child section starts on the
		// next line.
		lineIndex++;

		if (content.EndsWith(":"))
		{
		// All trailing colons are removed to form the section name, so 'db:' gives 'db'.
		var childSection = new SettingsDocument.SettingSection(caseInsensitive, content.TrimEnd(':'));
		section.RegisterVirtualEntry<SettingsDocument.SettingSection>(childSection.Path, childSection, VirtualFolder.ConflictPolicy.Strict);
		// The header's indent becomes the child's parentIndent, so the child's lines must be
		// indented deeper than the header.
		ReadSection(childSection, indent);
		continue;
		}

		// The key and value are split at the first '=', so later '=' characters stay in the value:
		// 'a = b=c' gives key 'a' and value 'b=c'.
		var i = content.IndexOf('=');
		if (i < 0)
		section.AddValue(content, null); //It is a standalone key
		else
		{
		var key = content.Substring(0, i).Trim();
		var value = content.Substring(i + 1).Trim();
		// A line 'key => target' arrives here with the value '> target', because the split
		// happened at '='. The '>' is stripped and the rest is stored as a reference.
		if (value.StartsWith(">"))
		section.AddValue(key, value.Substring(1).Trim(), true);
		else
		section.AddValue(key, value, false);


		}
		}
		}
	}

	/// <summary>
	/// Looks settings up in the document's root on every call, so later changes to the document are
	/// seen.
	/// </summary>
	public class SettingLinkResolver
	{
		private SettingsDocument document;
		public SettingLinkResolver(SettingsDocument document) { this.document = document; }
		/// <summary>
		/// Expands a potentially recursive chain of settings links
		/// </summary>
		public string ResolveValue(string key)
		{
			HashSet<string> visited = null;
			while (true)
			{
				var setting = document.Root.FindItemByPath<SettingsDocument.ISetting>(key, out int matchedLength);
				// Both a missing setting and a match whose matchedLength is not the full key
				// length are reported as an invalid link. After a hop, the key named in the
				// message is the link target.
				if (setting == null || matchedLength != key.Length) throw new Exception("Invalid setting link: " + key);

				if (!setting.IsReference)
					return setting.Value;
				//If the value is a settings link, recursively expand it again unless an infinite loop is detected

				if (visited == null) visited = new HashSet<string>();
				// visited holds every target followed so far; the starting key is not added, so a
				// loop is caught when a target repeats. For example, with a => b and b => a,
				// resolving 'a' visits b, then a, then meets b again and throws. A plain value
				// returns without creating the set.
				if (visited.Contains(setting.Value)) throw new Exception("Found an infinite setting loop link involving " + key);

				visited.Add(setting.Value);
				key = setting.Value;
			}
		}
	}
}































public class SettingsParseException : System.Exception
{
	private readonly string fileName;
	private readonly int lineIndex;
	public string FileName { get => this.fileName; }
	public int LineIndex { get => this.lineIndex; }
	public SettingsParseException(string fileName, int lineIndex, string message) : base(message) { this.fileName = fileName; this.lineIndex = lineIndex; }
	public override string ToString() => string.Format("({0}, {1}): {2}", FileName, LineIndex + 1, this.Message);
}

/// <summary>
/// A helper class that parses command line options that start with '--' or '/' (depending on the flag supplied to the constructor)
/// </summary>
public class CommandLineParser
{
	private readonly string[] arguments;
	private readonly System.Collections.Generic.Dictionary<string, int> optionIndices;
	private readonly bool allowSlashOptions;
	private bool[] consumed;
	private bool positionalArgumentsQueried;

	/// <summary>
	/// Scans all arguments once. Each '--name', or '/name' when allowSlashOptions is set, is
	/// indexed by name ignoring case and marked consumed. A repeated option keeps the index of its
	/// last occurrence.
	/// </summary>
	public CommandLineParser(string[] arguments, bool allowSlashOptions)
	{
		this.arguments = arguments; this.allowSlashOptions = allowSlashOptions;
		this.optionIndices = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
		this.consumed = new bool[arguments.Length];
		for (int i = 0; i < arguments.Length; i++)
		{
		if (TryParseOption(arguments[i], out string name))
		{
		optionIndices[name] = i;
		consumed[i] = true;
		}
		}
	}

	/// <summary>
	/// Removes every leading '/' and '-', so 'out', '--out' and '/out' all find the same option.
	/// </summary>
	private static string NormalizeName(string name) => name.TrimStart('/', '-');
	/// <summary>
	/// Returns true if the argument is present, without values
	/// </summary>
	public bool HasSwitch(string name) => optionIndices.ContainsKey(NormalizeName(name)); //We don't support boolean arguments with values since we cannot distinuish between arguments without values and arguments that follow them (e.g. in the case of -ignore -TARGET. Program.exe)
	/// <summary>
	/// Returns an option that has a value.
	/// </summary>
	public bool HasSwitch(string name, out string value)
	{
		// The value is the argument right after the option, and it is taken only if it exists and
		// is not itself an option. Taking it marks it consumed, so GetPositionalArguments leaves
		// it out. For example, ['--out','a.txt','b'] yields 'a.txt', and the positional arguments
		// are ['b'].
		if (!(optionIndices.TryGetValue(NormalizeName(name), out int index) && index + 1 < arguments.Length && !TryParseOption(arguments[index + 1], out _))) { value = null; return false; }
		value = arguments[index + 1];
		consumed[index + 1] = true;
		return true;
	}
	/// <summary>
	/// Returns an option that has two values.
	/// </summary>
	public bool HasSwitch(string name, out string value1, out string value2)
	{
		// The same rule applies to two following arguments: if either one is missing or is an
		// option, neither is taken or consumed.
		if (!(optionIndices.TryGetValue(NormalizeName(name), out int index) && index + 2 < arguments.Length && !TryParseOption(arguments[index + 1], out _) && !TryParseOption(arguments[index + 2], out _))) { value1 = null; value2 = null; return false; }
		value1 = arguments[index + 1];
		value2 = arguments[index + 2];
		consumed[index + 1] = consumed[index + 2] = true;
		return true;
	}
	private bool TryParseOption(string argument, out string name)
	{
		if (argument.StartsWith("--")) { name = argument.Substring(2); return true; }
		// '/' counts as an option prefix only when it is enabled, so arguments starting with '/'
		// stay positional by default.
		if (allowSlashOptions && argument.StartsWith("/")) { name = argument.Substring(1); return true; }
		name = null;
		return false;
	}
	/// <summary>
	/// Returns unparsed options (excluding options and the values consumed by them)
	/// </summary>
	public string[] GetPositionalArguments()
	{
		// Only values taken by earlier HasSwitch calls are excluded. Value-taking HasSwitch calls
		// must therefore run before this one, or their values come back as positional arguments.
		positionalArgumentsQueried = true;
		var result = new System.Collections.Generic.List<string>();
		for (int i = 0; i < arguments.Length; i++)
		if (!TryParseOption(arguments[i], out _) && !consumed[i])
		result.Add(arguments[i]);
		return result.ToArray();
	}
}
















/// <summary>
/// Carries a key string and an optional alias, which is null when it is not given.
/// </summary>
public class KeyAttribute : System.Attribute
{
	public readonly string Key;
	public readonly string Alias;
	public KeyAttribute(string key, string alias = null) { this.Key = key; this.Alias = alias; }
}

/// <summary>
/// Carries a label for a class; CommandAttribute and OptionAttribute derive from it and add no
/// members.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class)]
[NotPersisted]
public class NamedAttribute : System.Attribute
{
	public readonly string Label;
	public NamedAttribute(string label) { this.Label = label; }
}

[System.AttributeUsage(System.AttributeTargets.Class)]
[NotPersisted]
public class CommandAttribute : NamedAttribute
{
	public CommandAttribute(string label) : base(label) { }
}

[System.AttributeUsage(System.AttributeTargets.Class)]
[NotPersisted]
public class OptionAttribute : NamedAttribute
{
	public OptionAttribute(string label) : base(label) { }
}

/// <summary>
/// FieldMarkerAttribute and FieldFlagAttribute are markers for fields and hold no data.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Field)]
[NotPersisted]
public class FieldMarkerAttribute : System.Attribute
{
	public FieldMarkerAttribute() { }
}

[System.AttributeUsage(System.AttributeTargets.Field)]
[NotPersisted]
public class FieldFlagAttribute : System.Attribute
{
	public FieldFlagAttribute() { }
}






/// <summary>
/// Runs registered callbacks when Shutdown is called; a callback registered after shutdown runs at
/// once instead.
/// </summary>
public class ShutdownNotifier : IScopeProvider, IActivatable2
{
	/// <summary>
	/// Guards isCancellationRequested and subscriptions; Subscription takes the same lock.
	/// </summary>
	private object syncRoot = new object();
	private bool isCancellationRequested;
	private System.Collections.Generic.HashSet<Subscription> subscriptions = new System.Collections.Generic.HashSet<Subscription>();

	public bool IsCancellationRequested { get => this.isCancellationRequested; private set => this.isCancellationRequested = value; }

	/// <summary>
	/// Sets the flag and snapshots the callbacks under the lock, then invokes them outside it, so
	/// the lock is not held while callbacks run. Exceptions from callbacks are swallowed so that
	/// one failing callback does not stop the rest.
	/// </summary>
	public void Shutdown()
	{
		System.Action[] callbacks;
		lock (syncRoot)
		{
		IsCancellationRequested = true;
		callbacks = subscriptions.Select(subscription => subscription.Callback).ToArray();
		subscriptions.RemoveWhere(subscription => !subscription.IsOneTime);
		}
		foreach (var callback in callbacks)
		try
		{
		callback?.Invoke();
		}
		catch { }
	}

	/// <summary>
	/// Returns a subscription whose Dispose unregisters the callback. If shutdown has already
	/// happened, the callback runs immediately on this thread and null is returned, so callers must
	/// allow a null result. The Subscription constructor takes syncRoot again, which the same
	/// thread may do while it already holds the lock.
	/// </summary>
	public System.IDisposable BeginScope(System.Action callback, bool isOneTime = false)
	{
		lock (syncRoot) if (!IsCancellationRequested) return new Subscription(this, callback, isOneTime);
		callback?.Invoke();
		return null;
	}

	/// <summary>
	/// Subscriptions use reference equality in the set, so registering the same callback twice
	/// yields two separate entries.
	/// </summary>
	private class Subscription : System.IDisposable
	{
		private readonly System.Action callback;
		private readonly bool isOneTime;

		private ShutdownNotifier owner;
		public System.Action Callback { get => this.callback; }
		public bool IsOneTime { get => this.isOneTime; }

		public Subscription(ShutdownNotifier owner, System.Action callback, bool isOneTime)
		{
			this.owner = owner; this.callback = callback; this.isOneTime = isOneTime;
			lock (owner.syncRoot)
				owner.subscriptions.Add(this);
		}

		public void Dispose()
		{
			lock (owner.syncRoot)
				owner.subscriptions.Remove(this);
		}
	}
}

/// <summary>
/// This structure represents either a value or an error.
/// </summary>
public struct Outcome<T>
{
	public readonly T Value;
	public readonly System.Exception Error;
	public readonly bool CancelOnError;
	public bool IsSuccess { get => Error == null; }
	/// <summary>
	/// With CancelOnError set, any failure becomes an OperationCanceledException that does not
	/// carry the original error. Otherwise the error becomes the inner exception of a
	/// TargetInvocationException. A default Outcome has no error, so it counts as a success with a
	/// default Value.
	/// </summary>
	public void ThrowIfFailed() { if (Error != null) { if (this.CancelOnError) throw new System.OperationCanceledException(); else throw new System.Reflection.TargetInvocationException(this.Error); } }

	public Outcome(T value, System.Exception error, bool cancelOnError = false) { this.Value = value; this.Error = error; this.CancelOnError = cancelOnError; }
}











public static class ProgressExtensions
{
	public static void ThrowIfAborted(this IProgressSink sink) { if (sink.AbortRequested) throw new System.OperationCanceledException(); }
	/// <summary>
	/// Reports done/total as a fraction, so 25 of 200 gives 0.125. A zero or negative total reports
	/// null progress instead of dividing.
	/// </summary>
	public static void ReportFraction(this IProgressSink sink, string text, long done, long total) { if (total <= 0) sink.ReportProgress(text, null); else sink.ReportProgress(text, (double)done / (double)total); }
	/// <summary>
	/// Runs action inside the stage. It calls Begin, calls Fail with any exception and returns
	/// false, and always calls End last. End only changes a stage that is still Running, so a
	/// failed stage stays Failed.
	/// </summary>
	public static bool RunSafely(this Stage3 stage, System.Action action)
	{
		stage.Begin();
		try { action.Invoke(); return true; }
		catch (System.Exception ex) { stage.Fail(ex); return false; }
		finally { stage.End(); }
	}
	/// <summary>
	/// Clamps done into the range 0 to total before dividing, so 150 of 100 reports 1.0 and -5 of
	/// 100 reports 0. A zero or negative total reports -1.
	/// </summary>
	public static void ReportProgress(this IRecord record, long done, long total, string text)
	{
		if (done > total)
			done = total;
		if (done < 0) done = 0;
		if (total <= 0)
			record.ReportProgress(-1, text);
		else
			record.ReportProgress((double)done / (double)total, text);
	}
	/// <summary>
	/// Does nothing when record.Progress is null.
	/// </summary>
	public static void ReportProgress(this IRecord record, double progress, string text = null) => record.Progress?.SetProgress(progress, text);
	public static void WriteDebugLine(this IRecord record, string text, LogLevel level = LogLevel.Debug) => record.Progress.AddMessage(text, level);

	/// <summary>
	/// Wraps a record so that code written against IOperationContext or IProgressSink reports to
	/// it; a null record gives null.
	/// </summary>
	public static IOperationContext AsProgress(this IRecord record) => record == null ? null : new ProgressAdapter(record);

	private class ProgressAdapter : IOperationContext, IProgressSink, System.IDisposable
	{
		private readonly IRecord record;
		public ProgressAdapter(IRecord record) { this.record = record; }
		public bool AbortRequested => record.IsCancellationRequested;
		/// <summary>
		/// A null progress is passed on as -1.
		/// </summary>
		public void ReportProgress(string text, double? progress = null) => ProgressExtensions.ReportProgress(this.record, progress ?? -1, text);
		public void ReportDebugLine(string text, LogLevel level = LogLevel.Debug) => ProgressExtensions.WriteDebugLine(this.record, text, level);
		/// <summary>
		/// Logged at Info as 'context: message'; with a null context the line starts with ': '.
		/// </summary>
		public void AttachException(System.Exception ex, string context = null) => ProgressExtensions.WriteDebugLine(this.record, context + ": " + ex.Message, LogLevel.Info);
		public void Dispose() { }
	}
}
/// <summary>
/// Represents long-running task with a window interface.
/// </summary>
public class StagedTask : NotifyingModel
{
	/// <summary>
	/// Created once by StartThrottle. Until then, progress and log changes are only buffered, and
	/// they are published only by the flush in AttachListener.
	/// </summary>
	private ThrottledAction throttle;
	private readonly string subtitle;
	private readonly string title;
	private Stage3[] observableStages;
	private Stage3 currentStage;
	private string progressSummary;
	/// <summary>
	/// SetProgress sets this to 1 and FlushUpdates atomically resets it to 0, so several updates
	/// between flushes raise the progress notifications only once.
	/// </summary>
	private int progressChanged;
	private StatusReport reviewMessage;
	private StagedTask.ILogSink logSink;
	private StatusReport pendingReview;
	/// <summary>
	/// Locked by ReplaceStage and UpdateObservableStages while they read or change it.
	/// </summary>
	private System.Collections.Generic.List<Stage3> stages = new System.Collections.Generic.List<Stage3>();
	/// <summary>
	/// Log lines buffered between producers and FlushUpdates; every access in this class holds this
	/// list's lock.
	/// </summary>
	private System.Collections.Generic.List<LogEntry> pendingEntries = new System.Collections.Generic.List<LogEntry>();
	private double progress = -1d;
	private System.Collections.Generic.List<string> warnings = new System.Collections.Generic.List<string>();

	/// <summary>
	/// A null stage array is treated as empty. Each stage is attached so that its status changes
	/// report back here.
	/// </summary>
	public StagedTask(string title, Stage3[] stages)
	{
		this.title = title;
		foreach (var stage in stages ?? new Stage3[0])
		{
		stage.Attach(this);
		this.stages.Add(stage);
		}
		this.UpdateObservableStages();
	}

	internal void StartThrottle(MeldeTia.Tasks.IRunningTask task, DispatchContext context) { if (this.throttle == null) throttle = new ThrottledAction(context, 300, 10, (System.Action)this.FlushUpdates); }

	/// <summary>
	/// Publishes buffered state. It raises the progress notifications only if progress changed
	/// since the last flush, then drains the pending log entries under the lock and hands them to
	/// the sink outside it. Without a sink, the entries stay buffered until one is attached.
	/// </summary>
	private void FlushUpdates()
	{
	if (System.Threading.Interlocked.Exchange(ref this.progressChanged, 0) != 0)
	{
	this.RaisePropertyChanged("Progress");
	this.RaisePropertyChanged("HasNoProgress");
	this.RaisePropertyChanged("ProgressSummary");
	}

	var sink = logSink;

	if (sink != null)
	{
	LogEntry[] entries = null;

	lock (this.pendingEntries)
		if (this.pendingEntries.Count > 0)
		{
		entries = this.pendingEntries.ToArray();
		this.pendingEntries.Clear();
		}

	if (entries != null)
		sink.WriteEntries(entries);
	}
	}

	/// <summary>
	/// ObservableStages receives an array copy, so readers get a snapshot rather than the live
	/// list.
	/// </summary>
	private void UpdateObservableStages() { lock (this.stages) ObservableStages = this.stages.ToArray(); }
	public string Subtitle { get => this.subtitle; }
	/// <summary>
	/// User-readable task title.
	/// </summary>
	public string Title { get => this.title; }

	public static StagedTask Create(string title, params Stage3[] stages) => new StagedTask(title, stages);
	public static StagedTask Create(string title, System.Collections.Generic.IEnumerable<Stage3> stages) => new StagedTask(title, stages.ToArray());

	/// <summary>
	/// List of stages of the task.
	/// </summary>
	public Stage3[] ObservableStages { get => this.observableStages; private set { this.observableStages = value; this.RaisePropertyChanged("ObservableStages"); } }

	/// <summary>
	/// Keeps one stage running at a time: when a different stage starts running, the previous
	/// current stage is ended if it is still running. The status change from EndIfRunning arrives
	/// here with a non-Running status and is ignored.
	/// </summary>
	internal void OnStageStatusChanged(Stage3 stage, Stage3.StageStatus status)
	{
		if (status == Stage3.StageStatus.Running)
			if (stage != currentStage) { currentStage?.EndIfRunning(); currentStage = stage; }
	}
	/// <summary>
	/// Adds a new log line to the task window
	/// </summary>
	public void AddMessage(string text, LogLevel level = LogLevel.Debug)
	{
		lock (this.pendingEntries) pendingEntries.Add(new LogEntry(text, level));
		throttle?.Step(false);
	}

	internal void AddException(Stage3 stage, System.Exception exception)
	{
	// The report is split on '\n' into Info lines, and a null report becomes a single empty line.
	var report = StatusReport.BuildReport(exception, null) ?? "";
	lock (this.pendingEntries)
	foreach (var line in report.Split('\n'))
		this.pendingEntries.Add(new LogEntry(line, LogLevel.Info));
	throttle?.Step(false);
	}
	/// <summary>
	/// Updates the current task progress [0-1]
	/// </summary>
	public void SetProgress(double progress, string summary = null)
	{
		// These fields are set without raising notifications; the notifications are raised on the
		// next flush.
		this.progress = progress;
		this.progressSummary = summary;

		progressChanged = 1;
		throttle?.Step(false);
	}
	/// <summary>
	/// Represents the current task progress (0-1). Negative numbers mean indeterminate.
	/// </summary>
	public double Progress { get => this.progress; set { this.progress = value; this.RaisePropertyChanged("Progress"); this.RaisePropertyChanged("HasNoProgress"); } }
	/// <summary>
	/// Represents a custom progress report for the current task
	/// </summary>
	public string ProgressSummary { get => this.progressSummary; private set { this.progressSummary = value; RaisePropertyChanged("ProgressSummary"); } }
	/// <summary>
	/// NaN counts as having no progress, just as negative values do.
	/// </summary>
	public bool HasNoProgress { get => this.progress < 0 || double.IsNaN(progress); }
	public string CloseButtonText => this.ReviewMessage == null ? "Cancel" : "Close";

	/// <summary>
	/// Appends the collected warnings to the log, then chooses ReviewMessage in order of
	/// precedence. An exception comes first, then a report set by SetPendingReview, then a generic
	/// warning if any warnings were added. If none of these apply, ReviewMessage keeps its current
	/// value.
	/// </summary>
	internal void Finish(System.Exception exception)
	{
		lock (this.pendingEntries)
		foreach (var warning in this.warnings ?? new List<string>())
			this.pendingEntries.Add(new LogEntry(warning, LogLevel.Warning));

		throttle?.Step(false);
		ProgressSummary = null;
		if (exception != null)
		{
			AddException(null, exception);
			ReviewMessage = new StatusReport(exception);
		}
		else if (this.pendingReview != null)
			ReviewMessage = this.pendingReview;
		else if (warnings.Count > 0)
			ReviewMessage = new StatusReport(StatusReportType.Warning, "The task completed with some warnings. Please review them before proceeding.");
	}
	/// <summary>
	/// Represents a message about how to review the task.
	/// </summary>
	public StatusReport ReviewMessage { get => this.reviewMessage; private set { this.reviewMessage = value; this.RaisePropertyChanged("ReviewMessage"); this.RaisePropertyChanged("CloseButtonText"); } }
	/// <summary>
	/// Attaches a sink that receives the log lines.
	/// </summary>
	public void AttachListener(StagedTask.ILogSink sink) { this.logSink = sink; this.FlushUpdates(); }
	/// <summary>
	/// Attaches a message about how to review the task.
	/// </summary>
	public void SetPendingReview(StatusReport report) => this.pendingReview = report;

	public struct LogEntry { public string Text; public LogLevel Level; public LogEntry(string text, LogLevel level) { this.Text = text; this.Level = level; } }

	public interface ILogSink { void WriteEntries(StagedTask.LogEntry[] entries); }

	/// <summary>
	/// Replaces stage in place at its list position, so in [A,B,C], replacing B with [B1,B2] gives
	/// [A,B1,B2,C]. If stage is not in the list, nothing changes and the replacements are not
	/// attached.
	/// </summary>
	public void ReplaceStage(Stage3 stage, Stage3[] replacements)
	{
		lock (stages)
		{
		int i = stages.IndexOf(stage);
		if (i < 0) return;
		stages.RemoveAt(i);
		foreach (var replacement in replacements)
			replacement.Attach(this);
		stages.InsertRange(i, replacements);
		UpdateObservableStages();
		}
	}
	/// <summary>
	/// Adds a warning line that will be written to the log upon completion.
	/// </summary>
	public void AddWarning(string text) { this.warnings.Add(text); currentStage?.MarkWarning(text); }
}

/// <summary>
/// One step of a StagedTask. Each status change raises the Status notification and, once Attach has
/// set the task, is forwarded to it.
/// </summary>
public class Stage3 : NotifyingModel
{

	public StageStatus Status { get => this.status; private set { this.status = value; RaisePropertyChanged("Status"); task?.OnStageStatusChanged(this, value); } }
	string name; public string Name { get => this.name; set { this.name = value; this.RaisePropertyChanged("Name"); } }
	private StagedTask task;
	private bool hasWarnings;

	public Stage3(string name) { Name = name; }

	public void Begin() => Status = Stage3.StageStatus.Running;
	/// <summary>
	/// Only a running stage is completed. A stage that was marked with a warning at any point ends
	/// as HasWarnings.
	/// </summary>
	public void End() { if (status == StageStatus.Running) Status = hasWarnings ? StageStatus.HasWarnings : StageStatus.Succeeded; }
	/// <summary>
	/// The exception is forwarded to the task log only when the stage is attached to a task.
	/// </summary>
	public void Fail(System.Exception exception) { this.Status = Stage3.StageStatus.Failed; if (exception != null) this.task?.AddException(this, exception); }
	/// <summary>
	/// Disposing the returned object calls End, so a using block keeps the stage running for its
	/// duration.
	/// </summary>
	public System.IDisposable BeginScope() { Begin(); return new ActionDisposable(this.End); }
	internal void Attach(StagedTask task) { this.task = task; }
	internal void EndIfRunning() { if (status == StageStatus.Running) End(); }

	public void Skip() => Status = Stage3.StageStatus.Skipped;

	/// <summary>
	/// Only records that a warning happened; StagedTask keeps the text.
	/// </summary>
	public void MarkWarning(string text) => hasWarnings = true;

	public enum StageStatus { Queued, Skipped, Running, Succeeded, HasWarnings, Failed };
	/// <summary>
	/// Starts as Queued, the enum's default value.
	/// </summary>
	private StageStatus status;
}

/// <summary>
/// Represents an absolute or relative directory path with a formatting style.
/// </summary>
public class SourcePath
{
	public readonly string RootPath;
	public readonly bool IsPosix;

	/// <summary>
	/// Alignment.Right asks for the style to be detected from the path. After that, only
	/// Alignment.Left sets IsPosix.
	/// </summary>
	public SourcePath(string rootPath, Alignment style)
	{
		RootPath = rootPath;
		if (style == Alignment.Right) style = DetectStyle(rootPath);
		IsPosix = style == Alignment.Left;
	}

	/// <summary>
	/// A null path, or one without ':' or '\\', gives Left; a colon or backslash gives Center. For
	/// example, 'C:\\src' gives Center and '/src' gives Left.
	/// </summary>
	private static Alignment DetectStyle(string path)
	{
		if (path == null) return Alignment.Left;
		if (path.Contains(':') || path.Contains('\\')) return Alignment.Center;
		return Alignment.Left;
	}
	/// <summary>
	/// Resolves a path formatted using the style of the parent path against this parent path.
	/// </summary>
	public string ResolvePath(string relativePath)
	{
		// An empty relative path returns RootPath unchanged.
		if (string.IsNullOrEmpty(relativePath)) return RootPath;
		if (IsPosix) return PathHelper.CollapseDotSegments(PathHelper.CombinePath(RootPath, relativePath));
		// Path.Combine returns relativePath alone when it is already rooted. GetFullPath then
		// resolves '..' segments and, for a relative root, the current directory.
		return Path.GetFullPath(Path.Combine(RootPath, relativePath));
	}
	/// <summary>
	/// Creates a path rooted at this directory
	/// </summary>
	public RootedPath GetChild(string relativePath) => new RootedPath(this, relativePath);

	public override string ToString() => this.RootPath;
	/// <summary>
	/// Relativizes an absolute path against this parent path
	/// </summary>
	public string GetRelativePath(string absolutePath)
	{
		if (IsPosix)
			return PathHelper.GetRelativePath(RootPath, absolutePath, true);
		else
		{
			return FilePathHelper.ComputeRelativePath(RootPath, absolutePath, false);
		}
	}

	/// <summary>
	/// Equality uses an ordinal RootPath comparison plus the style flag, the same fields that
	/// GetHashCode combines.
	/// </summary>
	public override bool Equals(object obj)
	{
		var other = obj as SourcePath;
		return other != null && RootPath == other.RootPath && this.IsPosix == other.IsPosix;
	}

	public override int GetHashCode()
	{
		var hash = -1262627782;
		hash = unchecked(hash * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(RootPath));
		hash = unchecked(hash * -1521134295 + IsPosix.GetHashCode());
		return hash;
	}

	/// <summary>
	/// Returns null for a null or empty root instead of creating an instance.
	/// </summary>
	public static SourcePath Create(string rootPath, Alignment style) { if (string.IsNullOrEmpty(rootPath)) return null; return new SourcePath(rootPath, style); }
}
