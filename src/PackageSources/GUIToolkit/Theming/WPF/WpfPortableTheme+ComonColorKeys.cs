/*
 * Short aliases for WPF SystemColors brush resource keys, used as starting values by the
 * CommonThemeKeys classes.
 */
using System.Windows;

/// <summary>
/// Each property returns a resource key object, not a brush; looking that key up in resources gives
/// the current system brush.
/// </summary>
internal static class SystemBrushKeys
{
	public static object WindowBrush => SystemColors.WindowBrushKey;
	public static object ControlBrush => SystemColors.ControlBrushKey;
	public static object ActiveBorderBrush => SystemColors.ActiveBorderBrushKey;
	public static object ControlTextBrush => SystemColors.ControlTextBrushKey;
	public static object HighlightBrush => SystemColors.HighlightBrushKey;
	public static object HighlightTextBrush => SystemColors.HighlightTextBrushKey;
	public static object ControlDarkBrush => SystemColors.ControlDarkBrushKey;
	public static object MenuBarBrush => SystemColors.MenuBarBrushKey;
	public static object MenuTextBrush => SystemColors.MenuTextBrushKey;
	public static object MenuHighlightBrush => SystemColors.MenuHighlightBrushKey;
	public static object InactiveBorderBrush => SystemColors.InactiveBorderBrushKey;
	public static object ScrollBarBrush => SystemColors.ScrollBarBrushKey;
	public static object ControlLightBrush => SystemColors.ControlLightBrushKey;
	public static object GrayTextBrush => SystemColors.GrayTextBrushKey;
}
