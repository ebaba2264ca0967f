/*
 * Resource keys for control, header and code fonts, plus a way to seed the application's resources
 * with default values for them. Each key starts as a private FontKey object, unique by reference,
 * whose ToString gives its name.
 */
using System.Windows.Media;

namespace Dravidor.GUI.Portable.CommonThemeKeys
{
	public static class Fonts
	{
		public static object ControlFontFamilyKey { get; set; } = new FontKey("ControlFontFamily");
		public static object ControlFontSizeKey { get; set; } = new FontKey("ControlFontSize");

		public static object HeaderFontFamilyKey { get; set; } = new FontKey("HeaderFontFamily");
		public static object HeaderFontSizeKey { get; set; } = new FontKey("HeaderFontSize");

		public static object CodeFontFamilyKey { get; set; } = new FontKey("CodeFontFamily");
		public static object CodeFontSizeKey { get; set; } = new FontKey("CodeFontSize");

		class FontKey
		{
			string _Name;
			public FontKey(string name)
			{
				_Name = name;
			}

			public override string ToString() => _Name;
		}

		/// <summary>
		/// Does nothing without a running Application. Otherwise it writes each default, replacing
		/// any value already stored under that key.
		/// </summary>
		public static void ProvideDefaultFonts()
		{
			var app = System.Windows.Application.Current;
			if (app == null)
				return;

			SetResource(app, ControlFontFamilyKey, () => System.Windows.Controls.Control.FontFamilyProperty.DefaultMetadata.DefaultValue);
			SetResource(app, ControlFontSizeKey, () => System.Windows.Controls.Control.FontSizeProperty.DefaultMetadata.DefaultValue);
			SetResource(app, HeaderFontFamilyKey, () => System.Windows.Controls.Control.FontFamilyProperty.DefaultMetadata.DefaultValue);
			SetResource(app, HeaderFontSizeKey, () => (object)22.0);
			SetResource(app, CodeFontFamilyKey, () => new FontFamily("Consolas"));
			SetResource(app, CodeFontSizeKey, () => (object)12.0);
		}

		private static void SetResource(System.Windows.Application app, object key, System.Func<object> getter)
		{
			// Only keys still holding their FontKey are filled, so a key reassigned to another
			// object is left alone. A getter that throws leaves that key unset.
			if (key is FontKey)
			{
				try
				{
					app.Resources[key] = getter();
				}
				catch
				{
				}
			}
		}
	}
}
