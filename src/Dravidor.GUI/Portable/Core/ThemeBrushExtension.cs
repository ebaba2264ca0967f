/*
 * Turns a theme brush name into a key by reflection and returns it as a dynamic resource, so the
 * brush follows later theme changes: FindKey picks the CommonThemeKeys type for the group and
 * reads the first matching public static key property.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

//{env:ThemeBrush Name} or {env:ThemeBrush Group.Name}: a DynamicResource to the theme brush key CommonThemeKeys.Group.NameKey
//(Group defaults to Control; Background and Foreground stand for the Fill and Text brushes of the group)
[MarkupExtensionReturnType(typeof(object))]
public class ThemeBrushExtension : MarkupExtension
{
	public ThemeBrushExtension()
	{
	}

	public ThemeBrushExtension(string path)
	{
		Path = path;
	}

	[ConstructorArgument("path")]
	public string Path { get; set; }

	public static object FindKey(string path)
	{
		if (string.IsNullOrEmpty(path))
			throw new ArgumentNullException(nameof(path));
		// Split at the last dot: "Menu.Background" gives group "Menu" and name "Background", while
		// "Background" alone has no group.
		int dot = path.LastIndexOf('.');
		string group = dot < 0 ? null : path.Substring(0, dot);
		string name = dot < 0 ? path : path.Substring(dot + 1);
		var type = group == null ? null : typeof(Dravidor.GUI.Portable.CommonThemeKeys.Control).Assembly.GetType("Dravidor.GUI.Portable.CommonThemeKeys." + group);
		// Unknown groups fall back to the Control keys.
		type = type ?? typeof(Dravidor.GUI.Portable.CommonThemeKeys.Control);
		// For "Background" the order is BackgroundKey, BackgroundBrushKey, FillBrushKey; other
		// names get a null third candidate, which is skipped below.
		foreach (var candidate in new[] { name + "Key", name + "BrushKey", name == "Background" ? "FillBrushKey" : name == "Foreground" ? "TextBrushKey" : null })
		{
			if (candidate == null)
				continue;
			var prop = type.GetProperty(candidate, BindingFlags.Public | BindingFlags.Static);
			if (prop != null)
				return prop.GetValue(null);
		}
		throw new ArgumentException("No theme brush named " + path);
	}

	public override object ProvideValue(IServiceProvider serviceProvider)
	{
		return new DynamicResourceExtension(FindKey(Path)).ProvideValue(serviceProvider);
	}
}
