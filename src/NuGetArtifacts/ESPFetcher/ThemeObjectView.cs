/*
 * Exposes an object's fields and properties as editable child entries through the reflection-based
 * base class, replacing the default entry for brush and font members. A member declared as Brush
 * or SolidColorBrush becomes a color editor that reads the brush's color and writes a new
 * SolidColorBrush back through reflection. PortableFontSpecifier members get typed field or
 * property entries, and everything else goes to the base class. Nested objects created through
 * CreateChild get the same wrapper, so these substitutions also apply to them.
 */
using System;
using System.Reflection;
using System.Windows.Media;
using Dravidor.GUI.Portable.Theming;

public class ThemeObjectView : ReflectedObject, IResettable, INodeContainer, INamedItem
{
	public ThemeObjectView(object obj, string path = null, FieldContext flags = default)
		: base(obj, path, flags)
	{
	}

	protected override INodeContainer CreateChild(string path, object obj, FieldContext flags = default)
		=> new ThemeObjectView(obj, path, flags);

	protected override INamedItem CreateFieldEntry(FieldInfo fieldInfo)
	{
		// Readonly fields get no entry at all; null is returned here rather than passing them to
		// the base class.
		if (fieldInfo.IsInitOnly)
			return null;

        Type fieldType = fieldInfo.FieldType;

        // Only these two exact declared types match, so a field declared as a gradient brush or
        // another Brush subclass goes to the base class.
        if (fieldType == typeof(Brush) || fieldType == typeof(SolidColorBrush))
        {
            return new BrushColorEntry(this, fieldInfo.Name,
                    () => fieldInfo.GetValue(Target) as Brush,
                    b =>
                    {
                        fieldInfo.SetValue(Target, b);
                    });
        }
        else if (fieldType == typeof(PortableFontSpecifier))
			return new FieldEntry<PortableFontSpecifier>(this, fieldInfo);

		return base.CreateFieldEntry(fieldInfo);
	}

	protected override INamedItem CreatePropertyEntry(PropertyInfo propertyInfo)
	{
		// Read-only properties skip the brush and font cases and are handled by the base class.
		if (propertyInfo.CanWrite)
		{
			Type fieldType=propertyInfo.PropertyType;
			if (fieldType == typeof(Brush) || fieldType == typeof(SolidColorBrush))
			{
				return new BrushColorEntry(this, propertyInfo.Name,
					() => propertyInfo.GetValue(Target, null) as Brush,
					b =>
					{
						propertyInfo.SetValue(Target, b, null);
					});
			}
			else if (fieldType == typeof(PortableFontSpecifier))
				return new PropertyEntry<PortableFontSpecifier>(this, propertyInfo);
		}
		return base.CreatePropertyEntry(propertyInfo);
	}

	/// <summary>
	/// Resetting only shuts down targets that implement IPlugin2; for any other target it does
	/// nothing.
	/// </summary>
	public void Reset()
	{
		(Target as IPlugin2)?.Shutdown();
	}

	private class BrushColorEntry : IValueHolder2<Color>, IComponentModel, INamedItem
	{
		private ReflectedObject mParent;
		private readonly Func<Brush> mGetBrush;
		private readonly Action<Brush> mSetBrush;
		private readonly string mName;

		public BrushColorEntry(ReflectedObject parent, string name, Func<Brush> getBrush, Action<Brush> setBrush)
		{
			mParent = parent;
			mGetBrush = getBrush;
			mSetBrush = setBrush;
			mName = name;
		}

		public Color Value
		{
			get
			{
				// A null brush or any brush that is not a SolidColorBrush reads as default(Color).
				return (mGetBrush() as SolidColorBrush)?.Color ?? default(Color);
			}
			set
			{
				// Each write stores a new brush instance instead of changing the color of the
				// brush already held by the member.
				mSetBrush(new SolidColorBrush(value));
			}
		}

		public string Name => mName;
	}
}
