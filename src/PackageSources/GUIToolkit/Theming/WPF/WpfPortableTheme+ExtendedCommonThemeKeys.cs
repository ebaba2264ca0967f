/*
 * Suggestion popup keys: fill and text follow Popup, the selection follows BoldListBoxItem, and
 * the list border follows HoverButton's pressed border.
 */
namespace Dravidor.GUI.Portable.CommonThemeKeys
{
	public static class SuggestionPopup
	{
		public static object ListBorderBrushKey => HoverButton.PushBorderBrushKey;
		public static object FillBrushKey => Popup.FillBrushKey;
		public static object TextBrushKey => Popup.TextBrushKey;
		public static object SelectedFillBrushKey => BoldListBoxItem.SelectedFillBrushKey;
		public static object SelectedTextBrushKey => BoldListBoxItem.SelectedTextBrushKey;
	}
}
