// Pending (src/Dravidor/terminal/execution/filecompletion.cs waits for the editor core's TextEdit2 and
// IEditorHost.ResolveCoordinates): the smallest copy of the committer that CommandCompletionPopup.ModelImpl calls.
// Delete this file when filecompletion.cs is in the build.
class CompletionCommitter
{
	public readonly string directoryPrefix;

	public void CommitCompletion(string filename)
	{
	}

	public StringTools.ArgSegment? GetWordAtCaret(out int searchTextOffset)
	{
		searchTextOffset = 0;
		return null;
	}

	public string Unquote(string argument) => argument;
}
