/*
 * Keeps one color table per registered enum type, with one editable color entry per enum value,
 * and publishes each table as a node of the owning ThemeManager under this manager's name. Set
 * creates and registers a table. GetTyped and GetOrAdd hand out the typed view for brush lookups,
 * and GetTokenColor maps a boxed enum value back to its color. Entries still holding the default
 * Color count as unset and yield neither a brush nor a color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using MeldeTia.Tools;

public class ColorManager : IEnumSetter, ITokenColorSource
{
	/// <summary>
	/// Owning manager: supplies Generation and receives node and collection registrations.
	/// </summary>
	private ThemeManager _Manager;
	private readonly string _Name;
	private readonly bool _RegisterGlobally;
	/// <summary>
	/// One table per enum type, filled only through RegisterColorSet.
	/// </summary>
	private Dictionary<Type, ColorSet> _ColorsByType = new Dictionary<Type, ColorSet>();

	public ColorManager(ThemeManager manager, string name, bool registerGlobally)
	{
		_Manager = manager;
		_Name = name;
		_RegisterGlobally = registerGlobally;
	}

	public int Generation => _Manager.Version;

	/// <summary>
	/// Finds the table by the token's runtime type and converts the token to int. A type with no
	/// table, a value with no entry, or an unset color all give null.
	/// </summary>
	public Color? GetTokenColor(object token)
	{
		if (token == null)
			return null;

		if (_ColorsByType.TryGetValue(token.GetType(), out var set))
			return set.TryGetColor(Convert.ToInt32(token));
		return null;
	}

	/// <summary>
	/// Replaces any earlier table for the type and registers the node under the name, a backslash
	/// and the path, e.g. Common Colors\MyEnum. With global registration the table also becomes the
	/// ThemeManager collection for the type, which GetRegistration and FindClosestInstanceOrDefault
	/// read.
	/// </summary>
	private void RegisterColorSet(Type type, ColorSet set, string regPath)
	{
		_ColorsByType[type] = set;
		_Manager.RegisterNode(_Name + "\\" + regPath, set);
		if (_RegisterGlobally)
			_Manager.RegisterCollection(type, set);
	}

	private class ColorSet : NodeBase2, IBrushProvider
	{
		/// <summary>
		/// One enum value's color with a lazily built brush; changing Value drops the cached brush
		/// so the next read rebuilds it.
		/// </summary>
		protected class ColorEntry : IValueHolder2<Color>, IThemeColorItem, INamedItem
		{
			private Color _Value;
			private Brush _Brush;
			private readonly string _Name;

			public ColorEntry(FieldInfo field)
			{
				_Name = field.Name;
			}

			public Color Value
			{
				get => _Value;
				set
				{
					if (_Value == value)
						return;
					_Value = value;
					_Brush = null;
				}
			}

			public string Name => _Name;

			public Brush Brush
			{
				get
				{
					// An unset color yields a null brush rather than a brush for the default
					// value.
					if (_Brush == null && _Value != default(Color))
						_Brush = new SolidColorBrush(_Value);
					return _Brush;
				}
			}
		}

		private Type _EnumType;
		private Dictionary<int, ColorEntry> _ColorsByValue;

		/// <summary>
		/// Reads the enum's public static fields, i.e. its members, keyed by integer value. Members
		/// sharing a value share one entry named after the field read last. With skipZeroValue the
		/// zero member gets no entry.
		/// </summary>
		public ColorSet(Type enumType, bool skipZeroValue)
		{
			_EnumType = enumType;
			_ColorsByValue = new Dictionary<int, ColorEntry>();
			FieldInfo[] fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
			foreach (FieldInfo field in fields)
			{
				int value = Convert.ToInt32(field.GetValue(null));
				if (!skipZeroValue || value != 0)
				{
					_ColorsByValue[value] = new ColorEntry(field);
				}
			}
		}

		public Brush GetBrush(int value)
		{
			ColorEntry entry = _ColorsByValue.GetOrDefault(value);
			if (entry == null)
			{
				return null;
			}

			return entry.Brush;
		}

		/// <summary>
		/// Values without an entry, such as a skipped zero, are ignored without error.
		/// </summary>
		protected void SetColor(int value, Color color)
		{
			ColorEntry entry = _ColorsByValue.GetOrDefault(value);
			if (entry != null)
			{
				entry.Value = color;
			}
		}

		public override IEnumerable<INamedItem> GetChildren()
		{
			// Returns an array copy of the entries rather than the live collection.
			return _ColorsByValue.Values.ToArray();
		}

		internal Color? TryGetColor(int value)
		{
			ColorEntry entry = _ColorsByValue.GetOrDefault(value);
			if (entry == null)
			{
				return null;
			}

			var result = entry.Value;
			if (result == default(Color))
				return null;
			return result;
		}
	}

	/// <summary>
	/// Typed view over ColorSet that converts enum values to int for the shared lookups.
	/// </summary>
	private class TypedColorSet<T1> : ColorSet, IEnumBrushMap<T1>, IEnumValueSink<T1> where T1 : Enum
	{
		public TypedColorSet(bool skipZeroValue)
			: base(typeof(T1), skipZeroValue)
		{
		}

		public Brush GetBrush(T1 value)
		{
			return GetBrush(Convert.ToInt32(value));
		}

		public void SetColor(T1 value, Color color)
		{
			SetColor(Convert.ToInt32(value), color);
		}
	}

	/// <summary>
	/// Throws if Set has not registered T1.
	/// </summary>
	[MethodTag]
	public IEnumBrushMap<T1> GetTyped<T1>() where T1 : Enum
	{
		var result = _ColorsByType.GetOrDefault(typeof(T1)) as IEnumBrushMap<T1>;
		if (result == null)
			throw new Exception($"{typeof(T1)} is not registered with the color manager");
		return result;
	}

	/// <summary>
	/// SearchFlags2.First makes the new table skip the zero member, and SearchFlags2.Second returns
	/// an existing table instead of throwing. Without Second, a second Set for the same enum fails,
	/// so each enum type gets at most one table per manager.
	/// </summary>
	[MethodTag]
	public IEnumValueSink<T1> Set<T1>(string regPath, SearchFlags2 options = SearchFlags2.First) where T1 : Enum
	{
		if (_ColorsByType.TryGetValue(typeof(T1), out var existing))
		{
			if ((options & SearchFlags2.Second) != 0)
				return (IEnumValueSink<T1>)existing;
			throw new Exception($"{typeof(T1)} is already registered");
		}
		var result = new TypedColorSet<T1>((options & SearchFlags2.First) != 0);
		RegisterColorSet(typeof(T1), result, regPath);
		return result;
	}

	//The colours of the enum, registered under its name on first use
	public IEnumBrushMap<T1> GetOrAdd<T1>() where T1 : Enum => (IEnumBrushMap<T1>)Set<T1>(typeof(T1).Name, SearchFlags2.First | SearchFlags2.Second);

	/// <summary>
	/// Untyped interface entry point; the table is discarded here but stays reachable through
	/// GetTyped.
	/// </summary>
	void IEnumSetter.Set<T1>(string regPath, SearchFlags2 options)
	{
		Set<T1>(regPath, options);
	}
}
