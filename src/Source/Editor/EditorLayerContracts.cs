// Contracts between the editor's layers and the elements they host (issue 11; the WPF editor control itself is issue 18).

/// <summary>The outline (syntax tree) a parsed source document carries.</summary>
public class SyntaxNode
{
}
