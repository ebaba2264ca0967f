/*
 * Wraps a clickable code-annotation link together with a flag saying whether to highlight it.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using ZalmeZa.Editor.Interfaces;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public interface IClickableLinkWrapper
    {
        IClickableCodeAnnotationLink Link { get; }
        bool HighlightLink { get; }
    }
}
