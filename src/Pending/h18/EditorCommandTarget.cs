// Pending (H11 brings in src/ZalmeZa/Editor/StructuredDocument.cs): the smallest copy of the command target the
// advanced editor control routes keys and text to. It does nothing here; delete this file when StructuredDocument.cs is in the build.
using static ZalmeZa.Editor.TextDocumentCommands;

namespace ZalmeZa.Editor
{
	public class EditorCommandTarget
	{
		public EditorCommandTarget(IEditorSession aDocument, ILayoutEngine aSignalProvider, IDocumentViewCommands aView, INamed2 aClipboard, ConfirmationProvider aTextSource)
		{
		}

		public void HandleKeyEvent(InputEventArgs aEvent)
		{
		}
	}
}
