// Types the contract files name only in signatures and no file declares; the plainest declaration their uses allow.

// IEditorSession.Editor (Interop.cs); EditorDocument.Language, TerminalPresenter.DocumentBackend and
// ItemizedProgressControl.SimpleBackend (out of the build) hold and implement it.
public interface IEditorBehavior
{
}
