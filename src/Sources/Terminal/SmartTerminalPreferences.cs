/*
 * Stores the persisted terminal state: current directory, directory and command histories, and the
 * name of the selected environment set. The two entry types decide when entries count as
 * duplicates, which HistoryNavigator uses to merge repeated entries and carry over favorite marks.
 */
using System;
using System.Windows;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using GardaTec.VisualStudioIntegration;
using ZalmeZa.Tools;
using GardaTec.Tools.SyntaxHighlighting;
using GardaTec.PropertyEditing;
using GardaTec.Tools;
using System.IO;
using ZalmeZa.Terminal;

namespace GardaTec.Terminal
{
    public class SmartTerminalPreferences
    {
        public DocumentPath CurrentDirectory;
        public DirectoryHistoryEntry[] DirectoryHistory;
        public CommandHistoryEntry[] CommandHistory;
        public string SelectedEnvironmentSet;
        public class DirectoryHistoryEntry : IMatchable<DirectoryHistoryEntry>
        {
            public bool IsFavorite { get; set; }
            public DateTime Timestamp;
            public DocumentPath Path;

            public DateTime GetTimestamp() { return Timestamp; }
            /// <summary>
            /// Entries match on Path alone through DocumentPath's == operator; the favorite flag,
            /// timestamp and comparer argument are ignored.
            /// </summary>
            public bool IsMatch(DirectoryHistoryEntry other, DefaultKind comparer)
            {
                return other.Path == Path;
            }
            public override string ToString()
            {
                return Path.FullPath;
            }
        }
        public class CommandHistoryEntry : IMatchable<CommandHistoryEntry>
        {
            public bool IsFavorite { get; set; }
            public DateTime Timestamp;
            public string CommandLine;
            public DocumentPath WorkingDirectory;
            public DateTime GetTimestamp() { return Timestamp; }
            public bool IsMatch(CommandHistoryEntry other, DefaultKind comparer)
            {
                // Only the command text counts, with null treated as empty so null and "" match;
                // the same line run from different working directories is one entry.
                return (other.CommandLine ?? "") == (CommandLine ?? "");
            }

            public override string ToString()
            {
                return string.Format("{0} [{1}]", CommandLine, WorkingDirectory);
            }
        }
    }
}
