// Contracts between the editor's layers and the elements they host.

/// <summary>The outline (syntax tree) a parsed source document carries.</summary>
public class SyntaxNode
{
}
