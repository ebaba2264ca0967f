// Pending (H11 writes the rest of src/ESP-Fetcher/LargeFileEditor/EditorDocument.cs): the smallest copy of the
// document the advanced editor control shows. Delete this file when EditorDocument.cs is in the build.
public abstract partial class EditorDocument : IEditorSession
{
	public abstract IEditorHost Document { get; }
	public abstract ICaretTracker Caret { get; }
	public abstract ILayoutEngine Ruler { get; }
	public abstract void Restore(Weekday day, int value);
	public abstract LexToken ResolvePosition(ZalmeZa.Editor.Coordinates.SourceCoordinates position, ClickKind kind = ClickKind.Default);
}
