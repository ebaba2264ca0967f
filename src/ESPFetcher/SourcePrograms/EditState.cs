/// <summary>
/// Pairs a source position with a text range.
/// </summary>
public class EditState
{
	public ZalmeZa.Editor.Coordinates.SourceCoordinates Position;

	public TextRange2 Span;
}
