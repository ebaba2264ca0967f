// Pending (src/PackageSources/GUIToolkit/Theming/WPF/WpfPortableTheme+ColorizableBrushesGenericRegistration.cs is out
// of the build): the smallest copy of the colour manager the scroll-bar markers read. Delete when that file builds.
using System;
using System.Collections.Generic;

public class ColorManager
{
	private Dictionary<Type, object> _ColorsByType = new Dictionary<Type, object>();

	public ColorManager(ThemeManager manager, string name, bool registerGlobally)
	{
	}

	public IEnumBrushMap<T1> GetTyped<T1>() where T1 : Enum
	{
		_ColorsByType.TryGetValue(typeof(T1), out var set);
		var result = set as IEnumBrushMap<T1>;
		if (result == null)
			throw new Exception($"{typeof(T1)} is not registered with the color manager");
		return result;
	}
}
