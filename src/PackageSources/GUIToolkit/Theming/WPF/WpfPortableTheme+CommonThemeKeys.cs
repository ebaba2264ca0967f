/*
 * Static resource-key tables, one class per control family, used to look up brushes. Settable
 * properties start as system color keys and can be replaced by a theme. Getter-only properties
 * read another key on every access, so they follow later reassignment of that key. For example,
 * Control.TextBrushKey also supplies the text keys of BoldPanel, Button, ListBox, TabControl and
 * ComboBox, and ListBoxItem's hover text, so assigning it once recolors all of them.
 */
namespace Dravidor.GUI.Portable.CommonThemeKeys
{
	/// <summary>
	/// Bold panel keys: text tracks Control.TextBrushKey, while border and fill start from the
	/// window and control system brushes.
	/// </summary>
	public static class BoldPanel
	{
		public static object TextBrushKey => Control.TextBrushKey;
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.WindowBrush;
		public static object FillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
	}

	/// <summary>
	/// Button keys: normal and hover text both follow Control.TextBrushKey, so hovering changes
	/// fill but not text color.
	/// </summary>
	public static class Button
	{
		public static object TextBrushKey => Control.TextBrushKey;
		public static object HoverTextBrushKey => Control.TextBrushKey;
		public static object FillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.ActiveBorderBrush;
		/// <summary>
		/// Border of the default button, starting from the highlight color.
		/// </summary>
		public static object DefaultButtonBorderBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object HoverFillBrushKey { get; set; } = SystemBrushKeys.ControlDarkBrush;
		public static object PushFillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
		public static object PushTextBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
	}

	/// <summary>
	/// Annotation text starts from the ControlBrush system key.
	/// </summary>
	public static class CodeAnnotation
	{
		public static object TextBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
	}

	/// <summary>
	/// List box keys, each forwarded to Control or ActiveControl on every read.
	/// </summary>
	public static class ListBox
	{
		public static object BorderBrushKey => Control.BorderBrushKey;
		public static object FillBrushKey => Control.FillBrushKey;
		public static object TextBrushKey => Control.TextBrushKey;
		public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
	}

	/// <summary>
	/// List box item keys for the hover, selected and selected-but-inactive states; the settable
	/// ones start from highlight system colors.
	/// </summary>
	public static class ListBoxItem
	{
		/// <summary>
		/// Follows HoverFillBrushKey, so a hovered item's border and fill share one brush key.
		/// </summary>
		public static object HoverBorderBrushKey => HoverFillBrushKey;
		public static object HoverTextBrushKey => Control.TextBrushKey;
		public static object HoverFillBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object SelectedBorderBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object SelectedFillBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object SelectedTextBrushKey { get; set; } = SystemBrushKeys.HighlightTextBrush;
		public static object SelectedInactiveBorderBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object SelectedInactiveFillBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object SelectedInactiveTextBrushKey { get; set; } = SystemBrushKeys.HighlightTextBrush;
	}

	/// <summary>
	/// Separate selection keys for bold list items, read by SuggestionPopup. They start equal to
	/// ListBoxItem's but can be reassigned independently.
	/// </summary>
	public static class BoldListBoxItem
	{
		public static object SelectedFillBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object SelectedTextBrushKey { get; set; } = SystemBrushKeys.HighlightTextBrush;
	}

	/// <summary>
	/// Base control keys that many other classes forward to; replacing one here reaches every
	/// forwarding getter.
	/// </summary>
	public static class Control
	{
		public static object ActiveBorderBrushKey { get; set; } = SystemBrushKeys.ControlDarkBrush;
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.ActiveBorderBrush;
		public static object FillBrushKey { get; set; } = SystemBrushKeys.WindowBrush;
		public static object TextBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
	}

	/// <summary>
	/// Hover and focus border keys for interactive controls; ComboBox and ListBox hover borders
	/// forward here.
	/// </summary>
	public static class ActiveControl
	{
		public static object HoverBorderBrushKey { get; set; } = SystemBrushKeys.ControlDarkBrush;
		public static object FocusedBorderBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
	}

	/// <summary>
	/// Grid header and line keys; the header fill and both line keys start from the same dark
	/// control color.
	/// </summary>
	public static class Grid
	{
		public static object HeaderFillBrushKey { get; set; } = SystemBrushKeys.ControlDarkBrush;
		public static object HeaderTextBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
		public static object HeaderLineBrushKey { get; set; } = SystemBrushKeys.ControlDarkBrush;
		public static object LineBrushKey { get; set; } = SystemBrushKeys.ControlDarkBrush;
	}

	/// <summary>
	/// Generic highlight fill and text keys.
	/// </summary>
	public static class Highlight
	{
		public static object FillBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object TextBrushKey { get; set; } = SystemBrushKeys.HighlightTextBrush;
	}

	/// <summary>
	/// Keys for buttons whose look changes when hovered, pressed or checked; SuggestionPopup's list
	/// border reads PushBorderBrushKey.
	/// </summary>
	public static class HoverButton
	{
		public static object HoverBorderBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
		public static object HoverFillBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
		public static object PushBorderBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object PushFillBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object PushTextBrushKey { get; set; } = SystemBrushKeys.HighlightTextBrush;
		public static object CheckedBorderBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object CheckedFillBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object CheckedTextBrushKey { get; set; } = SystemBrushKeys.HighlightTextBrush;
	}

	/// <summary>
	/// Hyperlink keys; all three states start from the highlight color and can be reassigned
	/// separately.
	/// </summary>
	public static class Hyperlink
	{
		public static object HoverBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object NormalBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
		public static object PushBrushKey { get; set; } = SystemBrushKeys.HighlightBrush;
	}

	/// <summary>
	/// Menu keys for the bar, items, separators and disabled states, starting from the menu system
	/// colors.
	/// </summary>
	public static class Menu
	{
		public static object BackgroundBrushKey { get; set; } = SystemBrushKeys.MenuBarBrush;
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.MenuBarBrush;
		public static object ForegroundBrushKey { get; set; } = SystemBrushKeys.MenuTextBrush;
		public static object SeparatorBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
		public static object DisabledForegroundBrushKey { get; set; } = SystemBrushKeys.ControlDarkBrush;
		public static object SelectedItemBackgroundBrushKey { get; set; } = SystemBrushKeys.MenuHighlightBrush;
		public static object SelectedItemBorderBrushKey { get; set; } = SystemBrushKeys.MenuHighlightBrush;
		public static object HighlightedItemBackgroundBrushKey { get; set; } = SystemBrushKeys.MenuHighlightBrush;
		public static object HighlightedItemBorderBrushKey { get; set; } = SystemBrushKeys.MenuHighlightBrush;
		public static object DisabledHighlightedItemBackgroundBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
		public static object DisabledHighlightedItemBorderBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
	}

	/// <summary>
	/// Popup keys: ComboBoxPopup reads the border, and SuggestionPopup reads the fill and text.
	/// </summary>
	public static class Popup
	{
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
		public static object FillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
		public static object TextBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
	}

	/// <summary>
	/// Hover and pressed fill and border read the plain fill and border keys, and the glyph keys
	/// read the matching thumb keys, so a theme only needs to replace the settable keys.
	/// </summary>
	public static class ScrollBar
	{
		public static object HoverFillBrushKey => FillBrushKey;
		public static object HoverBorderBrushKey => BorderBrushKey;
		public static object PressedFillBrushKey => FillBrushKey;
		public static object PressedBorderBrushKey => BorderBrushKey;
		public static object GlyphBrushKey => ThumbBrushKey;
		public static object HoverGlyphBrushKey => HoverThumbBrushKey;
		public static object PressedGlyphBrushKey => PressedThumbBrushKey;
		public static object FillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.InactiveBorderBrush;
		public static object ThumbBrushKey { get; set; } = SystemBrushKeys.ScrollBarBrush;
		public static object HoverThumbBrushKey { get; set; } = SystemBrushKeys.ScrollBarBrush;
		public static object PressedThumbBrushKey { get; set; } = SystemBrushKeys.ScrollBarBrush;
	}

	/// <summary>
	/// Fill for read-only text boxes.
	/// </summary>
	public static class TextBox
	{
		public static object ReadOnlyFillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
	}

	/// <summary>
	/// Frame keys follow Control, and selected and hovered tab fill and text follow ListBoxItem.
	/// Every tab border follows this class's BorderBrushKey, which is Control.BorderBrushKey.
	/// </summary>
	public static class TabControl
	{
		public static object BorderBrushKey => Control.BorderBrushKey;
		public static object TextBrushKey => Control.TextBrushKey;
		public static object FillBrushKey => Control.FillBrushKey;
		public static object SelectedTabFillBrushKey => ListBoxItem.SelectedFillBrushKey;
		public static object SelectedTabBorderBrushKey => BorderBrushKey;
		public static object SelectedTabTextBrushKey => ListBoxItem.SelectedTextBrushKey;
		public static object HoveredTabFillBrushKey => ListBoxItem.HoverFillBrushKey;
		public static object HoveredTabBorderBrushKey => BorderBrushKey;
		public static object HoveredTabTextBrushKey => ListBoxItem.HoverTextBrushKey;
	}

	/// <summary>
	/// Tool bar fill, text and separator keys.
	/// </summary>
	public static class ToolBar
	{
		public static object FillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
		public static object TextBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
		public static object SeparatorBrushKey { get; set; } = SystemBrushKeys.GrayTextBrush;
	}

	/// <summary>
	/// Tooltip keys; DockedTip starts with the same values but is reassigned separately.
	/// </summary>
	public static class Tooltip
	{
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.ControlLightBrush;
		public static object FillBrushKey { get; set; } = SystemBrushKeys.ControlLightBrush;
		public static object TextBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
	}

	public static class DockedTip
	{
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.ControlLightBrush;
		public static object FillBrushKey { get; set; } = SystemBrushKeys.ControlLightBrush;
		public static object TextBrushKey { get; set; } = SystemBrushKeys.ControlTextBrush;
	}

	/// <summary>
	/// Background of wizard pages.
	/// </summary>
	public static class Wizard
	{
		public static object PageFillBrushKey { get; set; } = SystemBrushKeys.ControlBrush;
	}

	/// <summary>
	/// Keys that borrow from other classes.
	/// </summary>
	public static class Other
	{
		public static object GroupHeaderFillBrushKey => ScrollBar.FillBrushKey;
		/// <summary>
		/// Unlike the getter-only aliases, this initializer copies Control.BorderBrushKey once,
		/// when the static initializer runs, so later reassignments of Control.BorderBrushKey do
		/// not reach it.
		/// </summary>
		public static object InnerToolWindowBorderBrushKey { get; set; } = Control.BorderBrushKey;
	}

	/// <summary>
	/// Border key for themed windows.
	/// </summary>
	public static class ThemedWindow
	{
		public static object BorderBrushKey { get; set; } = SystemBrushKeys.ActiveBorderBrush;
	}
}
