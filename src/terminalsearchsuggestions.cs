/*
 * Builds sorted completion items for a terminal command line from the snapshot's directory and,
 * when asked, from every PATH folder. PATH is read from the process environment with the
 * snapshot's recorded variable changes applied on top. Snapshot flags choose directories only, an
 * executable filter, extension trimming for PATH commands and whether folder errors are swallowed.
 * Names are deduplicated with a case rule that depends on the platform mode, so the first folder
 * holding a name wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using GardaTec.Terminal;

public class CommandSuggestionProvider : IFlagsProvider
{
    public bool IsEnabled => Comparers.ActiveMode == AccessMode.Read;
    public bool IsVisible => Comparers.ActiveMode != default(AccessMode);

    public CompletionItem[] GetItems(CommandSnapshot snapshot)
    {
        var result = new List<CompletionItem>();
        // The snapshot directory comes first and is marked as not coming from PATH, so its entries
        // win duplicate names.
        List<PathEntry> pathVars = new List<PathEntry>() { new PathEntry(snapshot.Directory, false) };
        // Windows-style handling, meaning case-insensitive names, % delimiters and the extension
        // filter, applies when ActiveMode is None.
        bool isWindows = Comparers.ActiveMode == AccessMode.None;

        // The Read flag enables the PATH search; the environment is copied so the snapshot's
        // changes do not touch the process.
        if ((snapshot.Flags & ItemOptions.Read) != 0)
        {
            var modifiedEnvironment = new VariableStore(isWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (var variable in Environment.GetEnvironmentVariables().OfType<System.Collections.DictionaryEntry>())
                if (variable.Key is string && variable.Value is string)
                    modifiedEnvironment.Set((string)variable.Key, (string)variable.Value, null);
            // Recorded changes are expanded with %NAME% on Windows-style handling and ${NAME}
            // otherwise.
            var delimiters = isWindows ? Substitution.Percent : Substitution.DollarBraces;
            var changes = snapshot.Environment?.Records;
            if (changes != null)
                foreach (ModifiedEnvirionment.Record change in changes)
                    modifiedEnvironment.Set(change.VariableName, change.Value, delimiters);

            // PATH is split on the host's own separator, and empty pieces such as a trailing
            // separator are skipped.
            string path = modifiedEnvironment.Get("PATH");
            if (path != null)
                foreach (var item in path.Split(Path.PathSeparator))
                    if (item != "")
                        pathVars.Add(new PathEntry(new DocumentPath(item, null, default(bool?)), true));
        }

        StringComparer sc = isWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        // Write limits files to commands, Execute lists directories only, Hidden trims extensions,
        // and a missing ShowErrors flag swallows folder errors.
        bool useExecutableFilter = (snapshot.Flags & ItemOptions.Write) != 0;
        bool addTrailingSlash = (snapshot.Flags & ItemOptions.Execute) != 0;
        bool removeExtension = (snapshot.Flags & ItemOptions.Hidden) != 0;
        bool suppressErrors = (snapshot.Flags & ItemOptions.ShowErrors) == 0;

        // The dedupe set uses the same comparer as the sort, so "Tool" and "tool" collide only
        // under Windows-style handling.
        HashSet<string> added = new HashSet<string>(sc); HashSet<string> knownExtensions = null;
        // Distinct uses PathEntry's default value equality, dropping repeated folders with the
        // same PATH flag.
        foreach (var folder in pathVars.Distinct())
        {
            try
            {
                if (!Directory.Exists(folder.Path.FullPath))
                    continue;
                foreach (var dir in Directory.GetFileSystemEntries(folder.Path.FullPath))
                {
                    // When errors are suppressed this exception is caught per folder, so each
                    // remaining folder stops at its first entry.
                    if (snapshot.Source?.IsCancellationRequested ?? false)
                        throw new OperationCanceledException();

                    string displayName = null;

                    SmartTerminalSuggestionKind kind;
                    if (Directory.Exists(dir))
                    {
                        // Subdirectories are offered only from the snapshot directory, never from
                        // PATH folders.
                        if (folder.IsPathEntry)
                            continue;
                        kind = SmartTerminalSuggestionKind.Directory;
                    }
                    else
                    {
                        if (addTrailingSlash)
                            continue;
                        if (useExecutableFilter)
                        {
                            if (isWindows)   //Ignoring non-executable files unless not on Windows
                            {
                                // The extension set is built at most once per call; an unset
                                // PATHEXT splits into one empty string, which matches files
                                // without an extension.
                                if (knownExtensions == null)
                                {
                                    knownExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".com", ".exe", ".bat", ".cmd" };
                                    foreach (var ext in (Environment.GetEnvironmentVariable("PATHEXT") ?? "").Split(';'))
                                        knownExtensions.Add(ext);
                                }
                                string extension = Path.GetExtension(dir).ToLower();
                                if (!knownExtensions.Contains(extension))
                                    continue;
                                // Example: "tool.EXE" from a PATH folder gives extension ".exe",
                                // ends with it ignoring case, and is shown as "tool".
                                if (removeExtension && folder.IsPathEntry && dir.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                                    displayName = Path.GetFileName(dir.Substring(0, dir.Length - extension.Length));
                            }
                            kind = SmartTerminalSuggestionKind.Command;
                        }
                        else
                            kind = SmartTerminalSuggestionKind.File;
                    }
                    // The first folder to supply a name keeps it; later same-named entries are
                    // skipped.
                    string name = displayName ?? Path.GetFileName(dir);
                    if (!added.Contains(name))
                    {
                        added.Add(name);
                        result.Add(new CompletionItem(name, kind, dir));
                    }
                }
            }
            catch when (suppressErrors)
            {
            }
        }
        // Sorted by text with the platform comparer wrapped in UnderscorePrefixComparer.
        var comparer = new UnderscorePrefixComparer(sc);
        result.Sort((a, b) => comparer.Compare(a.Text, b.Text));
        return result.ToArray();
    }

    /// <summary>
    /// A folder to scan; IsPathEntry is true only for folders taken from PATH.
    /// </summary>
    struct PathEntry
    {
        public readonly DocumentPath Path;
        public readonly bool IsPathEntry;

        public PathEntry(DocumentPath path, bool isPathEntry)
        {
            Path = path;
            IsPathEntry = isPathEntry;
        }
    }
}
