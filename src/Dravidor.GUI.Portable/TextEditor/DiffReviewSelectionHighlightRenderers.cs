/*
 * Draws only Selection and Match2 highlights, on the static overlay layer. It turns on text-area
 * mode, which skips folded lines, spans the non-whitespace text area, and draws a thin line tinted
 * by the stale-line brush.
 */
using Dravidor.GUI.Portable.AdvancedEditor;

public class StaticHighlightPresenter : HighlightPresenter
{
    public StaticHighlightPresenter(AdvancedEditorPresenter owner, EnumBrushSet<TokenKind2> highlightBrushes) : base(owner, highlightBrushes)
    {
        usesTextAreaBounds = true;
    }

    protected override IControlsLayer SelectLayer(ILineView info)
    {
        return info.StaticOverlayLayer;
    }
    protected override bool IsHighlightable(TokenKind2 kind)
    {
        return kind == TokenKind2.Selection || kind == TokenKind2.Match2;
    }
}
