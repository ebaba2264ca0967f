// Minimal copy of an editor type (helper H11 has the editor core): SourceDocument only holds one.
public class SyntaxNode
{
}
