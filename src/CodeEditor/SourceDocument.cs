/// <summary>
/// Holds a document's text together with either a tab size or a syntax outline, depending on the
/// constructor used. The lines constructor joins its lines with "\n", the outline constructor
/// leaves TabSize at 0, and the text constructors leave Outline null.
/// </summary>
public class SourceDocument
{
    private readonly SyntaxNode _outline;
    private readonly string _text;
    private readonly int _tabSize;

    public SourceDocument(string[] lines, int tabSize) : this(string.Join("\n", lines), tabSize)
    {
    }

    public SourceDocument(string text, int tabSize)
    {
        _text = text;
        _tabSize = tabSize;
    }

    public SourceDocument(string text, SyntaxNode outline)
    {
        _text = text;
        _outline = outline;
    }

    public SyntaxNode Outline => _outline;
    public string Text => _text;
    public int TabSize => _tabSize;
}
