/*
 * Converts between flat character offsets and line/column coordinates by summing each line's
 * length, terminator included, under a lock on _Host.Tag; a null line text ends the walk.
 */
using ZalmeZa.Editor.Coordinates;

public class DocumentCoordinateMapper
{
	private readonly IEditorHost _Host;

	public DocumentCoordinateMapper(IEditorHost aHost)
	{
		_Host = aHost;
	}

	public SourceCoordinates GetCoordinates(int aOffset)
	{
		int lineStart = 0;
		lock (_Host.Tag)
		{
			for (int count = _Host.Depth, line = 0; line < count; line++)
			{
				string text = _Host.GetEntry(line).TextWithTerminator;
				if (text == null)
					break;
				if (lineStart + text.Length > aOffset)
					return new SourceCoordinates(line, aOffset - lineStart);
				lineStart += text.Length;
			}
		}
		return SourceCoordinates.Invalid;
	}

	public int GetOffset(SourceCoordinates aCoordinates)
	{
		int lineStart = 0;
		lock (_Host.Tag)
		{
			for (int count = _Host.Depth, line = 0; line < count; line++)
			{
				string text = _Host.GetEntry(line).TextWithTerminator;
				if (text == null)
					break;
				// CharOffset is added as given; -1 means the line was not reached.
				if (line == aCoordinates.Line)
					return lineStart + aCoordinates.CharOffset;
				lineStart += text.Length;
			}
		}
		return -1;
	}
}
