using ZalmeZa.Editor.Coordinates;

// Copy from Interop.cs (out of the build until H3 brings it in); the members the outline code reads.
public interface ISyntaxItem
{
    object Value { get; }
    EditorFeatures Kind { get; }
    SymbolDisplay Scope { get; }
    TextRange2 Owner { get; }
    SourceCoordinates Position { get; }
    ISyntaxItem[] Children { get; }
    TextEditRange Lookup(TokenKind kind);
}
