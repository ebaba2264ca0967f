// Pending (src/ESP/ESPFetcher/hoc/VsEditorInteropDLLFiles.7.0/Editor/CodeCompletionBoxSpecialHandling.cs waits for
// EditorAction): the smallest copy of the popup request the editor control shows. Delete when that file builds.
public struct SourceLocation3
{
	public readonly ICompletionPopupModel Document;
	public readonly ZalmeZa.Editor.Coordinates.SourceCoordinates? Position;

	public SourceLocation3(ICompletionPopupModel document, ZalmeZa.Editor.Coordinates.SourceCoordinates? position = null)
	{
		Document = document;
		Position = position;
	}
}
