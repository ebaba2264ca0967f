/*
 * Publishes theme resource keys as an editable tree and pushes edited values into application
 * resources. GetChildren finds the static classes in ActiveControl's namespace and assembly, and
 * each group turns writable static object properties named ...BrushKey, or ...FontFamilyKey paired
 * with ...FontSizeKey, into color or font entries. Entries read through GetResourceValue and write
 * through SetResourceValue. On write, a ThemeResourceKey is installed into the property if it does
 * not already hold one, and the value is stored on that key and in Application.Current.Resources.
 * ApplyToApplication writes every entry's current value back. Instance is a shared provider.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Theming;
using Dravidor.GUI.Portable.CommonThemeKeys;
using Fonts = Dravidor.GUI.Portable.CommonThemeKeys.Fonts;

public class ApplicationThemeProvider : NodeBase2, IResettable, INodeContainer, INamedItem
{
    private const string BrushKeySuffix = "BrushKey";
    private const string FontFamilyKeySuffix = "FontFamilyKey";
    private const string FontSizeKeySuffix = "FontSizeKey";

    public override IEnumerable<INamedItem> GetChildren()
    {
        // Each enumeration rescans the assembly and creates new group objects; nothing is cached.
        foreach (var type in _themeKeys.Assembly.GetTypes())
        {
            // In reflection a C# static class is both abstract and sealed. Fonts is left out here
            // and is exposed separately through GetFontGroup.
            if (type.Namespace != _themeKeys.Namespace || !type.IsAbstract || !type.IsSealed || type == typeof(Fonts))
                continue;
            yield return new ThemeTypeGroup(this, type);
        }
    }

    protected virtual void SetResourceValue(PropertyInfo prop, object value)
    {
        // If the property does not hold a ThemeResourceKey, a new key is made. It is stored back
        // only when there is a public setter, so a property with a non-public setter gets a
        // different key on every call.
        ThemeResourceKey resourceKey = prop.GetValue(null, null) as ThemeResourceKey;
        if (resourceKey == null)
        {
            resourceKey = new ThemeResourceKey(prop);
            if (prop.GetSetMethod(false) != null)
                prop.SetValue(null, resourceKey, null);
        }

        // The value is also kept on the key so that GetResourceValue can answer when no
        // Application exists.
        resourceKey.Value = value;
        // The key object itself, compared by reference, is the resource dictionary key.
        if (Application.Current != null)
            Application.Current.Resources[resourceKey] = value;
    }

    protected virtual object GetResourceValue(PropertyInfo theme)
    {
        // With no application, only a ThemeResourceKey held by the property yields a value. With
        // an application, whatever the property holds is looked up as a resource key.
        var k = theme.GetValue(null, null);
        if (Application.Current == null)
            return (k as ThemeResourceKey)?.Value;

        var res2 = Application.Current.TryFindResource(k);
        return res2;
    }

    public void Reset()
    {
    }

    /// <summary>
    /// Returns a node whose single child is the Fonts group.
    /// </summary>
    public NodeBase2 GetFontGroup()
    {
        return new ThemeKeyGroup(new ThemeTypeGroup(this, typeof(Fonts)));
    }

    /// <summary>
    /// A null app returns immediately. The writes themselves go to Application.Current through
    /// SetResourceValue.
    /// </summary>
    public void ApplyToApplication(Application app)
    {
        if (app == null)
            return;
        Fonts.ProvideDefaultFonts();
        foreach (var f in GetChildren())
        {
            if (f is INodeContainer group)
            {
                foreach (var e in group.GetChildren())
                {
                    // Reapply reads each entry and writes the result back, which creates the key
                    // and puts the value into the resources.
                    if (e is IRefreshableEntry refreshable)
                        refreshable.Reapply();
                }
            }
        }
    }

    /// <summary>
    /// The assembly and namespace of this type decide which classes GetChildren scans.
    /// </summary>
    private readonly Type _themeKeys = typeof(ActiveControl);

    public ApplicationThemeProvider()
    {
    }

    public static readonly ApplicationThemeProvider Instance = new ApplicationThemeProvider();

    private class BrushThemeEntry : IValueHolder2<Color>, IComponentModel, INamedItem, IRefreshableEntry
    {
        private readonly ApplicationThemeProvider mOwner;
        private PropertyInfo mProperty;
        private readonly string mName;

        public BrushThemeEntry(ApplicationThemeProvider owner, PropertyInfo property, string name)
        {
            mOwner = owner;
            mProperty = property;
            mName = name;
        }

        public Color Value
        {
            get
            {
                return (mOwner.GetResourceValue(mProperty) as SolidColorBrush)?.Color ?? default(Color);
            }
            set
            {
                // Default(Color) is stored as null rather than as a brush. An unset key therefore
                // reads as default and is written back as null on Reapply.
                mOwner.SetResourceValue(mProperty, value == default(Color) ? null : new SolidColorBrush(value));
            }
        }

        public void Reapply()
        {
            Value = Value;
        }

        public string Name => mName;
    }

    private class FontThemeEntry : IValueHolder2<PortableFontSpecifier>, IComponentModel, INamedItem, IRefreshableEntry
    {
        private readonly ApplicationThemeProvider mOwner;
        private readonly PropertyInfo mPropertyFF;
        private readonly PropertyInfo mPropertyS;
        private readonly string mName;

        public FontThemeEntry(ApplicationThemeProvider owner, PropertyInfo fontFamilyProperty, PropertyInfo fontSizeProperty, string name)
        {
            mOwner = owner;
            mPropertyFF = fontFamilyProperty;
            mPropertyS = fontSizeProperty;
            mName = name;
        }

        public PortableFontSpecifier Value
        {
            get
            {
                // A font is produced only when the family resolves to a FontFamily and a size
                // exists. The size is truncated to int, so 12.75 reads as 12.
                if (mOwner.GetResourceValue(mPropertyFF) is FontFamily ff)
                {
                    var sz = mOwner.GetResourceValue(mPropertyS);
                    if (sz != null)
                        return new PortableFontSpecifier { FontFamily = ff.ToString(), Size = (int)Convert.ToDouble(sz) };
                }

                return default(PortableFontSpecifier);
            }
            set
            {
                // An incomplete specifier is ignored, so neither resource is written.
                if (value.FontFamily == null || value.Size <= 0)
                    return;

                mOwner.SetResourceValue(mPropertyFF, new FontFamily(value.FontFamily));
                // The size is stored as a double, the type WPF uses for font sizes.
                mOwner.SetResourceValue(mPropertyS, (double)value.Size);
            }
        }

        public void Reapply()
        {
            Value = Value;
        }

        public string Name => mName;
    }

    /// <summary>
    /// A node with exactly one child, the wrapped group.
    /// </summary>
    private class ThemeKeyGroup : NodeBase2
    {
        private ThemeTypeGroup mGroup;

        public ThemeKeyGroup(ThemeTypeGroup group)
        {
            mGroup = group;
        }

        public override IEnumerable<INamedItem> GetChildren()
        {
            yield return mGroup;
        }
    }

    private class ThemeTypeGroup : INodeContainer, INamedItem
    {
        private readonly ApplicationThemeProvider mOwner;
        private Type mType;

        public ThemeTypeGroup(ApplicationThemeProvider owner, Type type)
        {
            mOwner = owner;
            mType = type;
        }

        public string Name => mType.Name;

        public IEnumerable<INamedItem> GetChildren()
        {
            foreach (var property in mType.GetProperties(BindingFlags.Static | BindingFlags.Public))
            {
                // Only writable static properties declared as object are considered; all others
                // are skipped.
                if (property.PropertyType != typeof(object) || !property.CanWrite)
                    continue;

                if (property.Name.EndsWith(BrushKeySuffix))
                {
                    // The entry name is the property name without the suffix; for example,
                    // "HeaderBrushKey" becomes "Header".
                    yield return new BrushThemeEntry(mOwner, property, property.Name.Substring(0, property.Name.Length - BrushKeySuffix.Length));
                }
                else if (property.Name.EndsWith(FontFamilyKeySuffix))
                {
                    string prefix = property.Name.Substring(0, property.Name.Length - FontFamilyKeySuffix.Length);
                    // A font entry needs a matching size property; for example,
                    // "TitleFontFamilyKey" requires "TitleFontSizeKey". Without one the family
                    // property is skipped. The size property's type and writability are not
                    // checked.
                    var sizeProperty = mType.GetProperty(prefix + FontSizeKeySuffix);
                    if (sizeProperty != null)
                        yield return new FontThemeEntry(mOwner, property, sizeProperty, prefix);
                }
            }
        }
    }

    /// <summary>
    /// Identity as a resource key is by reference because Equals is not overridden. ToString shows
    /// the originating property's name.
    /// </summary>
    protected class ThemeResourceKey
    {
        private PropertyInfo mProperty;
        private object mValue;

        public ThemeResourceKey(PropertyInfo property)
        {
            mProperty = property;
        }

        public object Value
        {
            get { return mValue; }
            set { mValue = value; }
        }

        public override string ToString()
        {
            return mProperty.Name;
        }
    }

    protected interface IRefreshableEntry
    {
        void Reapply();
    }
}
