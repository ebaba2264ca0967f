// Pending (H21): copy of the declaration in gardatec/terminal/CommandLineEditor.cs, out of the build until its base,
// the editor control AdvancedEditorPresenter (H18), is in. CompletionSearch (commandcompletionsearchtask.cs) needs only
// this type and ShowCompletionPopup, which the real class takes from its base. Delete this file when that one is in.
using System;

namespace GardaTec.Terminal
{
	public class CommandLineEditor : ICompletionHost
	{
		public void ShowCompletionPopup(SourceLocation3 location) => throw new NotSupportedException("The command line editor control is not in the build yet");
	}
}
