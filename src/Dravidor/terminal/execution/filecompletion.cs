/*
 * Remembers the command line and the argument span from the moment a search starts. It splits off
 * the directory part of that argument. Later it finds the same argument again in the current text,
 * checks that everything around it is unchanged, and replaces it with the chosen completion,
 * quoting or escaping as needed.
 */
using System.Linq;
using ZalmeZa.Editor.Coordinates;

class CompletionCommitter
{
	readonly string _Command;
	readonly SourceCoordinates _CaretPosition;
	readonly StringTools.ArgSegment _CommitIndices;
	readonly IEditorSession _Terminal;
	public readonly bool unixPaths;

	int _Index;
	public readonly string directoryPrefix;

	public CompletionCommitter(string command, SourceCoordinates caretPosition, StringTools.ArgSegment committerIndices, IEditorSession terminal, bool unixPaths)
	{
		_Command = command;
		_CaretPosition = caretPosition;
		_CommitIndices = committerIndices;
		_Terminal = terminal;
		this.unixPaths = unixPaths;
		// With unixPaths only '/' separates directories, and otherwise '\' does too. For "src/ma"
		// the directoryPrefix is "src/", including the separator.
		if (unixPaths)
			_Index = _CommitIndices.Text.LastIndexOf('/');
		else
			_Index = _CommitIndices.Text.LastIndexOfAny(new char[] { '/', '\\' });
		if (_Index >= 0)
			directoryPrefix = _CommitIndices.Text.Substring(0, _Index + 1);
	}

	/// <summary>
	/// The original quote is kept if there was one. Otherwise a name with spaces is quoted, or on
	/// Unix paths escaped, so "my file" becomes "my\ file".
	/// </summary>
	public void CommitCompletion(string filename)
	{
		var segment = GetWordAtCaret(out var textSegment);
		if (segment == null)
			return;

		if (directoryPrefix != null)
			filename = Unquote(directoryPrefix) + filename;

		if (segment.Value.Text.StartsWith("\""))
			filename = "\"" + filename + "\"";
		else if (filename.IndexOf(' ') != -1)
		{
			if (!unixPaths)
				filename = "\"" + filename + "\"";
			else
				filename = filename.Replace(" ", "\\ ");
		}

		_Terminal.Document.ResolveCoordinates(null, new TextEdit2[] { new TextEdit2(TextRange2.FromLine(0, segment.Value.StartIndex, segment.Value.EndIndex), filename, ComparisonKind.Less) });
	}

	/// <summary>
	/// The current line is split again, and the token at the original start index must have the
	/// same text before and after it as at search time. The caret must lie within that token. If no
	/// token starts there, the whole line must equal the original text up to that index and the
	/// caret must be at the end, which gives an empty segment.
	/// </summary>
	public StringTools.ArgSegment? GetWordAtCaret(out int searchTextOffset)
	{
		searchTextOffset = 0;

		var command = _Terminal.Document.GetNames(false).FirstOrDefault();
		var caretPosition = _Terminal.Caret.CaretPosition;

		var completableBounds = StringTools.TokenizeCommandLine(command, unixPaths);

		int cutIndex = command.Length;
		foreach (var chunk in completableBounds)
		{
			if (chunk.StartIndex > _CommitIndices.StartIndex)
				return null;

			if (chunk.StartIndex == _CommitIndices.StartIndex)
			{
				cutIndex = chunk.StartIndex;
				if (command.Substring(chunk.EndIndex) != _Command.Substring(_CommitIndices.EndIndex))
					return null;
				if (command.Substring(0, cutIndex) != _Command.Substring(0, _CommitIndices.StartIndex))
					return null;

				searchTextOffset = caretPosition.CharOffset - chunk.StartIndex;
				if (searchTextOffset > chunk.Text.Length || searchTextOffset < 0)
					return null;

				return chunk;
			}
		}

		if (command.Substring(0, cutIndex) != _Command.Substring(0, _CommitIndices.StartIndex))
			return null;

		if (caretPosition.CharOffset == command.Length)
			return new StringTools.ArgSegment(command.Length, command.Length, "");

		return null;
	}

	/// <summary>
	/// Every double quote is removed. On Unix paths "\\" becomes "\" and "\ " becomes a space.
	/// </summary>
	public string Unquote(string argument)
	{
		argument = argument.Replace("\"", "");
		if (unixPaths)
			argument = argument.Replace("\\\\", "\\").Replace("\\ ", " ");
		return argument;
	}
}
