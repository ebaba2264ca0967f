// Pending (src/ESP/ESPFetcher/hoc/VsEditorInteropDLLFiles.7.0/Editor/CodeCompletionBoxSpecialHandling.cs waits for
// EditorAction): the smallest copy of the answer a completion popup gives for an intercepted character.
// Delete this file when CodeCompletionBoxSpecialHandling.cs is in the build.
public struct WhitespaceInfo
{
	public bool Ignorable;
}
