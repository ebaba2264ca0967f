/*
 * A document path with a line and a character offset, printed in a full form or a short form.
 */
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public struct FileLocation2
{
    public readonly DocumentPath File;
    public readonly SourceCoordinates Position;
    public bool HasValidFile { get { return File.IsValid; } }

    /// <summary>
    /// The offset defaults to 0 when omitted.
    /// </summary>
    public FileLocation2(DocumentPath path, int line, int offset = 0)
    {
        this.File = path;
        Position = new SourceCoordinates(line, offset);
    }

    public string ToFullLocation()
    {
        return string.Format("{0}:{1}:{2}", File.FullPath, Position.Line, Position.CharOffset);
    }

    public override string ToString()
    {
        return string.Format("{0}:{1}", File.FileName, Position.Line + 1);
    }
}
