/*
 * Installs a serializer that writes the colors and fonts of theme items as text and reads them
 * back; other item types go to the default serializer.
 */
using System.Globalization;
using System.Windows.Media;
using Dravidor.GUI.Portable.Theming;

public class ThemeValueConverter : ChunkHostBase
{
	public ThemeValueConverter()
	{
		Serializer = new ColorFontValueConverter();
	}

	protected class ColorFontValueConverter : ChunkHostBase.DefaultChunkSerializer
	{
		private static class EmptyMarkers
		{
			public const string EmptyColorText = "<empty>";
		}

		/// <summary>
		/// Unset colors become "&lt;empty&gt;". Opaque colors omit alpha: A=255, R=255, G=0, B=16
		/// gives #ff0010, while A=128 gives #80ff0010.
		/// </summary>
		private static string FormatColor(Color color)
		{
			if (color == default(Color))
				return EmptyMarkers.EmptyColorText;

			string prefix = color.A != 255 ? string.Format("#{0:x2}", color.A) : "#";
			return prefix + string.Format("{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
		}

		/// <summary>
		/// Accepts "&lt;empty&gt;", #rrggbb or #aarrggbb. Nine-character text reads alpha first;
		/// any other text must be exactly 7 characters, otherwise the result is null. For example,
		/// #ff0010 parses with alpha 255.
		/// </summary>
		public static Color? ParseColor(string text)
		{
			if (text == EmptyMarkers.EmptyColorText)
				return default(Color);
			if (string.IsNullOrEmpty(text) || text[0] != '#')
				return null;

			byte alpha = 255;
			int offset = 1;
			if (text.Length == 9)
			{
				if (!byte.TryParse(text.Substring(offset, 2), NumberStyles.HexNumber, null, out alpha))
					return null;
				offset += 2;
			}

			if (text.Length != offset + 6)
				return null;

			if (!byte.TryParse(text.Substring(offset, 2), NumberStyles.HexNumber, null, out byte red) ||
				!byte.TryParse(text.Substring(offset + 2, 2), NumberStyles.HexNumber, null, out byte green) ||
				!byte.TryParse(text.Substring(offset + 4, 2), NumberStyles.HexNumber, null, out byte blue))
				return null;

			return Color.FromArgb(alpha, red, green, blue);
		}

		public override string GetValue(INamedItem item)
		{
			if (item is IValueHolder2<Color> color)
				return FormatColor(color.Value);

			if (item is IValueHolder2<PortableFontSpecifier> font)
				return font.Value.ToString();

			return base.GetValue(item);
		}

		public override void SetValue(INamedItem item, string value)
		{
			if (item is IValueHolder2<Color> color)
			{
				Color? colorValue = ParseColor(value);
				if (colorValue.HasValue)
				{
					color.Value = colorValue.GetValueOrDefault();
					return;
				}
			}

			if (item is IValueHolder2<PortableFontSpecifier> font)
			{
				PortableFontSpecifier? fontValue = PortableFontSpecifier.TryParse(value);
				if (fontValue.HasValue)
				{
					font.Value = fontValue.GetValueOrDefault();
					return;
				}
			}

			// Reached by color or font text that doesn't parse, as well as by other item types.
			base.SetValue(item, value);
		}
	}
}
