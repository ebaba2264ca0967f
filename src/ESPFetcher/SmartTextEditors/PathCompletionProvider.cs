using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	/// <summary>
	/// Starts path completion sessions for <see cref="SmartTextBox"/> (the file and folder selectors): typing a path separator
	/// or pressing Ctrl+Space lists the entries of the folder typed so far. The program registers it under
	/// <see cref="DefaultKeys.CompletionProviderKey"/> (see <see cref="DefaultFileServices"/>).
	/// </summary>
	public class PathCompletionParser : IFragmentParser
	{
		public ICompletionProvider Parse(CompletionContext context, string text, ref int position, char typedChar)
		{
			// '\0' is an explicit request (Ctrl+Space). Other typed characters start a session
			// only when they are path separators.
			if (typedChar != '\0' && typedChar != '\\' && typedChar != '/')
				return null;
			text = text ?? "";
			if (position < 0 || position > text.Length)
				return null;

			// Both searches scan backwards over text[0..position). With "C:\a;D:\src\ma" and the
			// caret at the end, start is 5, nameStart is 12 and dir is "D:\src\".
			int start = text.LastIndexOf(PathCompletionSession.ListSeparator, Math.Max(position - 1, 0), position) + 1;
			int nameStart = text.LastIndexOfAny(PathCompletionSession.PathSeparators, Math.Max(position - 1, 0), position) + 1;
			// No separator inside the current ';' item means no folder has been typed yet.
			if (nameStart <= start)
				return null;

			string dir = text.Substring(start, nameStart - start);
			var transformer = context?.LookupPathTransformer();
			if (transformer != null)
			{
				// The transformer may turn a relative folder into an absolute one. If it leaves
				// Query null, the typed folder is kept.
				var req = new FsAccessorRequestArgs { Query = dir, Provider = Flag.RelativeToAbsolute, FsAccessor = context.LookupFSAccessor() };
				transformer.VisitTail(req);
				dir = req.Query ?? dir;
			}

			string[] names;
			try
			{
				// Only rooted, existing folders are listed, so nothing resolves against the
				// process's current directory. Any IO exception ends the attempt with no session.
				if (!Path.IsPathRooted(dir) || !Directory.Exists(dir))
					return null;
				names = Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
			}
			catch
			{
				return null;
			}
			if (names.Length == 0)
				return null;

			// The caller's position moves to the start of the name, which becomes the anchor of
			// the session.
			position = nameStart;
			return new PathCompletionSession(names, nameStart);
		}
	}

	/// <summary>
	/// Completes the name that starts at a fixed position of the text from a list of folder entries.
	/// </summary>
	public class PathCompletionSession : ICompletionProvider, INotifyPropertyChanged
	{
		internal static readonly char[] PathSeparators = { '\\', '/' };
		internal const char ListSeparator = ';';
		static readonly char[] Terminators = { '\\', '/', ListSeparator };

		readonly BasicCompletionSuggestion[] _All;
		readonly int _Anchor;
		BasicCompletionSuggestion[] _Filtered;

		public PathCompletionSession(string[] names, int anchor)
		{
			_All = names.Select(n => new BasicCompletionSuggestion { DisplayText = n, RawValue = n }).ToArray();
			_Filtered = _All;
			_Anchor = anchor;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public BasicCompletionSuggestion[] FilteredSuggestions => _Filtered;

		/// <summary>
		/// Filters the entries by the name typed between the anchor and the caret. A typed separator ends the name: the
		/// selection is committed and a path separator starts a new session in the completed folder (Failed), a list
		/// separator does not (Running). A caret before the anchor or a name nothing matches ends the session (Done).
		/// </summary>
		public OpenState Complete(string text, int caretIndex, TextChangeInfo change)
		{
			text = text ?? "";
			if (caretIndex < _Anchor || caretIndex > text.Length)
				return new OpenState { Handle = JobState.Done, Count = -1 };

			string typed = text.Substring(_Anchor, caretIndex - _Anchor);
			// The typed text can already contain a separator. Only the name before it is used as
			// the filter.
			int stop = typed.IndexOfAny(Terminators);
			string prefix = stop == -1 ? typed : typed.Substring(0, stop);

			SetFiltered(_All.Where(s => s.RawValue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray());
			// An exact match is selected, otherwise the first suggestion is. Count -1 means
			// nothing is selected.
			int exact = Array.FindIndex(_Filtered, s => string.Equals(s.RawValue, prefix, StringComparison.OrdinalIgnoreCase));
			bool solid = prefix.Length > 0 && _Filtered.Length > 0;
			var state = new OpenState { Count = exact != -1 ? exact : (_Filtered.Length > 0 ? 0 : -1), IsOpen = solid };

			if (stop != -1)
			{
				// A separator typed when nothing matches commits no selection.
				if (!solid)
					state.Count = -1;
				state.Handle = typed[stop] == ListSeparator ? JobState.Running : JobState.Failed;
			}
			else
				state.Handle = _Filtered.Length == 0 ? JobState.Done : JobState.Pending;
			return state;
		}

		/// <summary>
		/// Replaces the name at the anchor with the suggestion and puts the caret after it (and after a typed separator).
		/// </summary>
		public void Apply(ref string text, ref int selectionStart, BasicCompletionSuggestion suggestion, char commitChar)
		{
			text = text ?? "";
			int end = _Anchor;
			// Replaces only up to the next separator, so the rest of the path stays. "C:\ab\x"
			// with anchor 3 and "abc" gives "C:\abc\x".
			while (end < text.Length && Array.IndexOf(Terminators, text[end]) == -1)
				end++;
			text = text.Substring(0, _Anchor) + suggestion.RawValue + text.Substring(end);
			selectionStart = _Anchor + suggestion.RawValue.Length;
			// When the committing separator is already in the text, the caret steps over it
			// instead of leaving the separator doubled.
			if (Array.IndexOf(Terminators, commitChar) != -1 && selectionStart < text.Length && text[selectionStart] == commitChar)
				selectionStart++;
		}

		public void Reset()
		{
			SetFiltered(_All);
		}

		void SetFiltered(BasicCompletionSuggestion[] filtered)
		{
			_Filtered = filtered;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilteredSuggestions)));
		}
	}
}
