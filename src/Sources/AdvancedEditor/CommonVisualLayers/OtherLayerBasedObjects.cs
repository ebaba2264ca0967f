/*
 * A hand-cursor button that draws a downward arrow. When pressed with the mouse button that maps
 * to Severity3.Info, it opens the editor's context menu below itself. Its size follows the height
 * it is offered during measure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

internal class ArrowButtonControl : PortableSimpleControl
{ 
	private readonly IDocumentContext _Context;
	private readonly Brush _ArrowBrush;
	private double _Height;
	public int ArrowWidth = 5;

	public ArrowButtonControl(IDocumentContext context, Brush arrowBrush)
	{
		_Context = context;
		_ArrowBrush = arrowBrush;
		Cursor = Cursors.Hand;
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		// Render reads this stored height, so drawing relies on an earlier measure. The width is
		// that height plus ArrowWidth.
		_Height = availableSize.Height;
		return new Size(ArrowWidth + availableSize.Height, availableSize.Height);
	}

	protected override void OnRender(DrawingContext context)
	{
		// The transparent fill makes the whole box react to the mouse, not just the arrow.
		context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, _Height + ArrowWidth, _Height));
		PathGeometry arrow = ArrowGeometryFactory.CreateArrow(PortableDirection.Bottom, _Height * 0.3, ArrowWidth, _Height, _Height * 0.7);
		context.DrawGeometry(_ArrowBrush, null, arrow);
		base.OnRender(context);
	}

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		if (UIElementExtensions.ToPortableMouseButton(e) == Severity3.Info)
		{
			// The menu opens only when the document context is an EditorBase; otherwise the press
			// does nothing.
			if (_Context is EditorBase editor)
			{
				ContextMenu menu = ContextMenuBuilder.BuildMenu(editor, AppHost.FindHost(this, false));
				menu.PlacementTarget = this;
				menu.Placement = PlacementMode.Bottom;
				menu.IsOpen = true;
			}
		}
	}
}
