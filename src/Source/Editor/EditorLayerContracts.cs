// Contracts between the editor's layers and the elements they host (issue 11; the WPF editor control itself is issue 18).

/// <summary>An element that an editor layer hosts: its WPF control, and the notice that the editor dropped it.</summary>
public interface IEditorElement
{
    System.Windows.UIElement Control { get; }
    void OnRemovedFromEditor();
}

/// <summary>A layer of the editor that hosts inline elements (ElementLayer, OverlayElementPanel).</summary>
internal interface ILayerStore
{
    /// <summary>Takes the element of an inline host into the layer; false if the layer cannot host it.</summary>
    bool CanScroll(IInlineHost context);
    /// <summary>Drops the elements not laid out in the given layout generation.</summary>
    void SetOffset(int? generation);
}

/// <summary>The outline (syntax tree) a parsed source document carries.</summary>
public class SyntaxNode
{
}

namespace ZalmeZa.Editor.Interfaces
{
    /// <summary>Where a clickable code annotation link presents its content (the annotation label's model).</summary>
    public interface ICodeAnnotationPresentationContext
    {
    }
}
