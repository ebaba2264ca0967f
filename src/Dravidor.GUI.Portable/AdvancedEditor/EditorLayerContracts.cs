using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	// The bottom tray of the editor: the horizontal scroll bar, shown or hidden by the editor.
	public interface IScrollBarTray
	{
		AdvancedScrollBar ScrollBar { get; }
		/// <summary>
		/// Write-only: the editor decides visibility and the tray only follows it.
		/// </summary>
		bool ShouldShow { set; }
	}
}

// A layer of the editor that keeps the elements of the layout passes: TryAddElement takes a new element (false if it is
// not of a kind this layer hosts), RemoveStaleElements drops the elements not placed by the pass of the given generation.
internal interface ILayerStore
{
	bool TryAddElement(IInlineHost element);
	void RemoveStaleElements(int? generation);
}

// An element of a layout pass that is a WPF control (hosted by OverlayElementPanel).
public interface IEditorElement
{
	UIElement Control { get; }
	void OnRemovedFromEditor();
}

// A margin of the editor (line numbers, line status) whose elements come from its own layout pass and go on its own layer.
public interface IEditorChild
{
	ILayoutProvider2 Content { get; }
	IControlsLayer Layer { get; }
}

// The line a layout pass hands to the element sources (the layer and area members are in src/Contracts):
// its view-line node, how it is shown, and the pixel position of a place in it.
public partial interface ILineView
{
	IProjectNode Line { get; }
	MatchMode ViewMode { get; }
	/// <summary>
	/// Maps a place given as an anchor token range plus an offset into it to pixels in this line's
	/// view.
	/// </summary>
	ScrollOffset StructuredPositionToPixels(ITokenRange anchor, int offset);
	ILayoutInvalidator Rebuilder { get; }
}

// An element that is placed once all elements of its line are arranged (CodeAnnotationLabel: after the text's indent).
public interface ILayoutAdjuster
{
	/// <summary>
	/// Runs after all elements of the line are arranged, so positions of the other elements and the
	/// text are final here.
	/// </summary>
	void PerformFinalAdjustments(ILineView line);
}

// Content of an annotation link that is a menu: the link's Activated event carries it and the label shows it with
// ContextMenuBuilder.
public interface ContextMenuSource : IHighlightable, IItemsSource2
{
}

// A range highlighted with the brush of its kind (HighlightPresenter), carried as the Behavior of a line's anchors.
public interface IRangeHighlight
{
	TokenKind2 Key { get; }
	IPositionSnapshot Start { get; }
	IPositionSnapshot End { get; }
}

// An end of a highlighted range: its view position now.
public interface IPositionSnapshot
{
	EditPosition Snapshot();
}

// The marked ranges HighlightLayoutProvider paints: each with its two ends (Start, End) and its kind.
public interface IItemsSource
{
	System.Collections.Generic.IEnumerable<IMarkedRange> Items { get; }
}

/// <summary>
/// A range is given by two bounds, each with its own line, so Start and End may lie on different
/// view lines.
/// </summary>
public interface IMarkedRange
{
	IMarkerBound Start { get; }
	IMarkerBound End { get; }
	TokenKind2 Kind { get; }
}

// An end of a marked range: its text coordinates and its view line.
public interface IMarkerBound
{
	ZalmeZa.Editor.Coordinates.SourceCoordinates Position { get; }
	IProjectNode Line { get; }
}

// An item of a view line that LineStatusBar shows: its diff/status glyph kind and its tooltip.
// It is global on purpose: in files that import System.Linq the global type wins over System.Linq.IQueryable.
public interface IQueryable : ILineItem
{
	/// <summary>
	/// Selects which diff/status glyph LineStatusBar draws beside the line.
	/// </summary>
	Step StatusKind { get; }
	string GetTooltip();
}
