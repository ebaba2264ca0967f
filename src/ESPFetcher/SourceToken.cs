/*
 * A read-only snapshot of one token in a document: path, whole text, position, index, lexer token,
 * identifier and scope. ReferenceProviderBase.Lookup reads its Text and Identifier to search the
 * text for the symbol.
 */
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public struct SourceToken
{
    public readonly DocumentPath Document;
    public readonly string Text;
    public readonly SourceCoordinates Position;
    public readonly LexToken Token;
    public readonly string Identifier;
    public readonly int Index;
    public readonly IHasIcon Scope;

    public SourceToken(DocumentPath path, string text, SourceCoordinates position, int index, LexToken token, string identifier, IHasIcon scope)
    {
        Document = path;
        Text = text;
        Position = position;
        Index = index;
        Token = token;
        Identifier = identifier;
        Scope = scope;
    }
}
