/*
 * Extension helpers over WPF elements, input events, drawing and Rect, mostly one-line
 * pass-throughs. ToPortableMouseButton maps the changed mouse button and its state to Severity3
 * values.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.ObjectSystem.Keyboard;

public static class UIElementExtensions
{
	/// <summary>
	/// TranslatePoint throws InvalidOperationException when the two elements share no visual
	/// ancestor.
	/// </summary>
	public static System.Windows.Point? TranslateTo(this System.Windows.UIElement e, System.Windows.Point pt, System.Windows.UIElement dest) => e.TranslatePoint(pt, dest);

	public static System.Windows.Size GetRenderSize(this System.Windows.UIElement e) => e.RenderSize;

	public static bool IsElementVisible(this System.Windows.UIElement e) => e.IsVisible;


	public static Severity3 ToPortableMouseButton(this System.Windows.Input.MouseButtonEventArgs ea)
	{
		// Each button gives one value when pressed and another when released: left gives Info or
		// Low, right Medium or High, middle Critical or Fatal, and any other button Hidden.
		switch (ea.ChangedButton)
		{
			case System.Windows.Input.MouseButton.Left:
				return ea.LeftButton == System.Windows.Input.MouseButtonState.Pressed ? Severity3.Info : Severity3.Low;
			case System.Windows.Input.MouseButton.Right:
				return ea.RightButton == System.Windows.Input.MouseButtonState.Pressed ? Severity3.Medium : Severity3.High;
			case System.Windows.Input.MouseButton.Middle:
				return ea.MiddleButton == System.Windows.Input.MouseButtonState.Pressed ? Severity3.Critical : Severity3.Fatal;
			default:
				return Severity3.Hidden;
		}
	}

	public static void DrawUniformRoundedRectangle(this System.Windows.Media.DrawingContext dc, System.Windows.Media.Brush brush, System.Windows.Media.Pen pen, System.Windows.Rect rect, double cornerRadius)
	{
		dc.DrawRoundedRectangle(brush, pen, rect, cornerRadius, cornerRadius);
	}

	public static void SetMouseCapture(this System.Windows.Input.MouseEventArgs e, System.Windows.FrameworkElement elt, bool set)
	{
		// True captures the mouse for elt, and false releases it.
		if (set)
			elt.CaptureMouse();
		else
			elt.ReleaseMouseCapture();
	}

	public static bool IsLeftButtonPressed(this System.Windows.Input.MouseEventArgs e, System.Windows.FrameworkElement elt) => e.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
	public static bool IsRightButtonPressed(this System.Windows.Input.MouseEventArgs e, System.Windows.FrameworkElement elt) => e.RightButton == System.Windows.Input.MouseButtonState.Pressed;
	public static bool IsPointerOver(this System.Windows.IInputElement el) => el.IsMouseOver;

	/// <summary>
	/// Returns a moved copy with the same size.
	/// </summary>
	public static System.Windows.Rect OffsetBy(this System.Windows.Rect rect, System.Windows.Vector offset) => new System.Windows.Rect(rect.X + offset.X, rect.Y + offset.Y, rect.Width, rect.Height);

	public static System.Windows.Rect InflateBy(this System.Windows.Rect rect, double width, double height)
	{
		// Rect is a struct, so this inflates a copy and leaves the caller's value unchanged. Each
		// side moves outward: 10x10 at (0,0) inflated by 2 and 3 becomes 14x16 at (-2,-3).
		rect.Inflate(width, height);
		return rect;
	}
}
