/*
 * Combo box keys that read Control and ActiveControl on every access, so reassigning those keys
 * also restyles combo boxes.
 */
namespace Dravidor.GUI.Portable.CommonThemeKeys
{
	public static class ComboBox
	{
		public static object BorderBrushKey	=>	Control.BorderBrushKey;
		public static object FillBrushKey	=>	Control.FillBrushKey;
		public static object TextBrushKey	=>	Control.TextBrushKey;

		public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
		public static object HoverTextBrushKey   => TextBrushKey;

		public static object  PushBorderBrushKey => HoverBorderBrushKey;
	}
}
