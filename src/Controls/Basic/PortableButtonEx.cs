/*
 * Draws a clickable horizontal line. SeparatorLine paints a transparent hit area over Bounds and a
 * 1-unit line along its bottom edge. It shows a hand cursor and raises Clicked on a press.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.GUI.Portable.Abstractions;
using Media = System.Windows.Media;
using Input = System.Windows.Input;

public class SeparatorLine : PortableSimpleControl
{
    /// <summary>
    /// This is a public field, so assigning it neither re-measures nor re-renders the element.
    /// </summary>
    public Rect Bounds;
    private Media.Brush _Brush;
    public event EventHandler<ClickEventArgs> Clicked;

    public SeparatorLine(Rect bounds, Media.Brush brush, EventHandler<ClickEventArgs> onClick = null)
    {
        Bounds = bounds;
        _Brush = brush;
        if (onClick != null)
            Clicked += onClick;
        Cursor = Input.Cursors.Hand;
    }

    /// <summary>
    /// The desired size runs from the origin to Bounds' far corner, so a non-zero Left or Top
    /// leaves empty space before the line.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        return new Size(Bounds.Right, Bounds.Bottom);
    }

    protected override void OnRender(Media.DrawingContext dc)
    {
        base.OnRender(dc);
        // A Transparent fill, unlike a null brush, is hit-testable. That lets a press anywhere
        // inside Bounds reach OnMouseDown.
        dc.DrawRectangle(Media.Brushes.Transparent, null, Bounds);

        // The half-unit offset centres the 1-unit pen on a pixel row, so the line covers Bottom to
        // Bottom+1 crisply.
        dc.DrawLine(new Media.Pen(_Brush, 1.0), new Point(Bounds.Left, Bounds.Bottom + 0.5), new Point(Bounds.Right, Bounds.Bottom + 0.5));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // The event is marked handled before Clicked runs. Exceptions thrown by handlers go to
        // AppHost.Report instead of propagating.
        if (UIElementExtensions.ToPortableMouseButton(e) == Severity3.Pressed2)
        {
            e.Handled = true;
            try
            {
                Clicked?.Invoke(this, new ClickEventArgs());
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // The matching release is also marked handled, so it does not bubble to ancestors.
        if (UIElementExtensions.ToPortableMouseButton(e) == Severity3.Released)
            e.Handled = true;
    }
}

public class ClickEventArgs : EventArgs
{
}
