/*
 * Two converter-backed node hosts. PlatformThemeStore files a node under a platform name chosen
 * from Comparers.ActiveMode. ThemeManager is the central theme registry: it owns the common color
 * manager, per-type brush registrations, merged WPF resource files and the window icon path.
 * RegisterColors and ColorManager fill the registrations that GetRegistration and
 * FindClosestInstanceOrDefault read back.
 */
using System;
using System.Collections.Generic;

public class PlatformThemeStore : ThemeValueConverter
{
	public string PlatformName
	{
		get
		{
			// Any mode other than the three listed maps to "Default".
			switch(Comparers.ActiveMode)
			{
				case AccessMode.None:
					return "Windows";
				case AccessMode.Read:
					return "Linux";
				case AccessMode.Write:
					return "MacOS";
				default:
					return "Default";
			}
		}
	}

	private NodeBase2 _Store;
	public NodeBase2 Store
	{
		get => _Store;
		private set => _Store = value;
	}
	/// <summary>
	/// Registers the node under the current platform name; it does not assign Store.
	/// </summary>
	public void ApplyStore(NodeBase2 store)
		=> RegisterNode(PlatformName, store);
}

public class ThemeManager : ThemeValueConverter
{
	/// <summary>
	/// Filled by RegisterCollection from color managers that register globally.
	/// </summary>
	private Dictionary<Type, IBrushProvider> _CollectionsByType = new Dictionary<Type, IBrushProvider>();
	/// <summary>
	/// Filled by RegisterColors only when externalAccess is set.
	/// </summary>
	private Dictionary<Type, BrushSet> _TokensByType = new Dictionary<Type, BrushSet>();

	public readonly ColorManager CommonColors;

	public ThemeManager(string iconPath)
	{
		_IconPath = iconPath;
		// Its tables are registered globally, so GetRegistration can find them by enum type.
		CommonColors = new ColorManager(this, "Common Colors", true);
	}

	public void SetWindowIcon(System.Windows.Window w)
	{
		// Leaves an existing icon in place. A failure to build the URI or load the image is
		// swallowed, and the window keeps no icon.
		if (w.Icon == null && _IconPath != null)
		{
			try
			{
				w.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(_IconPath));
			}
			catch (Exception)
			{
			}
		}
	}

	List<string> _GlobalResourceFiles = new List<string>();
	private string _IconPath;

	public void AddResourcePath(System.Reflection.Assembly asm, string file)
	{
		// Builds a WPF pack URI for a resource file compiled into asm; ApplyResources loads it
		// later.
		_GlobalResourceFiles.Add("pack://application:,,,/" + asm.GetName().Name + ";component/" + file);
	}

	public void ApplyResources(System.Windows.FrameworkElement element)
	{
		// Elements that already have a style are skipped entirely.
		if (_GlobalResourceFiles.Count > 0 && element.Style == null)
		{
			foreach (string rf in _GlobalResourceFiles)
			{
				var om = new System.Windows.ResourceDictionary() { Source = new Uri(rf) };
				element.Resources.MergedDictionaries.Add(om);
			}
			// A window gets the Window style from the just-merged dictionaries, which also makes
			// later calls skip it. Other elements are asked to refresh if they support it.
			if (element is System.Windows.Window)
				//Synchronizing with theme
				element.Style = element.FindResource(typeof(System.Windows.Window)) as System.Windows.Style;
			else
				(element as IRefreshable)?.Refresh();
		}
	}

	[MethodTag]
	public EnumBrushSet<T1> RegisterColors<T1>(string regPath, bool externalAccess) where T1 : struct, Enum
	{
		EnumThemeBrushes<T1> preset = new EnumThemeBrushes<T1>();
		RegisterNode(regPath, preset);
		if (externalAccess)
			_TokensByType[typeof(T1)] = (BrushSet)preset.table;
		return preset.table;
	}

	//Colors registered for the type or its nearest registered base type; an empty registration if none
	internal Registration FindClosestInstanceOrDefault(Type type)
	{
		// For example, for an unregistered type whose base class has colors, the base class's
		// registration is returned.
		for (; type != null; type = type.BaseType)
		{
			var reg = GetRegistration(type);
			if (reg.Token != null || reg.Collection != null)
				return reg;
		}
		return default(Registration);
	}

	public static System.Windows.Media.Color? TryParseColor(string text)
	{
		return ColorFontValueConverter.ParseColor(text);
	}

	protected override ReflectedObject WrapChunk<T1>(T1 value)
	{
		var chunk = value;

		if (chunk == null)
			throw new ArgumentNullException(nameof(chunk));
		return new ThemeObjectView(chunk, null, default(ReflectedObject.FieldContext));
	}

	internal void RegisterCollection(Type type, IBrushProvider coll)
	{
		_CollectionsByType[type] = coll ?? throw new ArgumentNullException(nameof(coll));
	}

	internal Registration GetRegistration(Type type)
	{
		// A null type gets an empty registration, so no lookup is made with a null key.
		if (type == null)
			return new Registration(null, null);
		_CollectionsByType.TryGetValue(type, out var collection);
		_TokensByType.TryGetValue(type, out var token);
		return new Registration(token, collection);
	}

	internal struct Registration
	{
		public BrushSet Token;
		public IBrushProvider Collection;

		/// <summary>
		/// True only when both a token brush set and a collection are registered.
		/// </summary>
		public bool IsComplete => Token != null && Collection != null;

		public Registration(BrushSet token, IBrushProvider collection)
		{
			Token = token;
			Collection = collection;
		}
	}
}
