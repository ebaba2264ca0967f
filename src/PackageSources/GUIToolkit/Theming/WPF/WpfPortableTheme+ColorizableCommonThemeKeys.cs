/*
 * Combo box popup keys: the border follows Popup's, and the fill is reassignable.
 */
namespace Dravidor.GUI.Portable.CommonThemeKeys
{
	public static class ComboBoxPopup
	{
		public static object BorderBrushKey => Popup.BorderBrushKey;

		public static object FillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
	}
}
