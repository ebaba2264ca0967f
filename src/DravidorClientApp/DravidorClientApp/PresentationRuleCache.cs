using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Globalization;
using System.Reflection;
using System.Windows.Media;
using MeldeTia.Collections;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.RuleBased;

/// <summary>
/// Rule sets are built on demand for enum types marked with SettingAttribute, registered in the
/// settings folder, and filled from the attached document.
/// </summary>
public class PresentationRuleCache
{
    public const string UndefinedValue = @"UNDEFINED";

    private SettingsDocument document;

    /// <summary>
    ///   Settings folder that holds the registered rule sets.</summary>
    /// <value>
    ///   <para>Type: <see cref="VirtualFolder" /></para>
    /// </value>
    private VirtualFolder folder = new(null);

    /// <summary>
    ///   Rule sets by enum type; null for types that have no rule set.</summary>
    /// <value>
    ///   <para>Type: <see cref="Dictionary{Type, EnumRuleSet}" /></para>
    /// </value>
    private Dictionary<System.Type, EnumRuleSet> ruleSets = new();

    public class EnumRuleSet : NodeBase2
    {
        private readonly System.Type enumType;

        private readonly int priority;

        /// <summary>
        ///   Gets whether any enum value has no geometry defined.</summary>
        /// <value>
        ///   <para>Type: <see cref="System.Boolean" /></para>
        /// </value>
        public bool
        HasUndefinedValues => rules.Any(rule => rule?.IsUndefined ?? false);

        private CompactArray<FieldRule> rules = new(1024, 4, 3);

        public
        EnumRuleSet(System.Type enumType, int priority)
        {
            this.enumType = enumType;
            this.priority   = priority;
            foreach (var field in this.enumType.GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                int value = System.Convert.ToInt32(field.GetValue(null));
                // Value 0 gets no rule, so the zero member of an enum always presents as the
                // default geometry.
                if (value != 0)
                    rules.ProvideSlot(value) = new FieldRule(this, field);
            }
        }

        public override IEnumerable<INamedItem>
        GetChildren() => rules.WhereNotNullArray();

        public GeometryIcon
        GetPresentationGeometry(int value, CounterBlock size)
        {
            // Values with no slot, or with an undefined rule, give the default geometry.
            return rules?.TryGet(value)?.BuildPresentationRule(priority, size) ?? default;
        }

        private class FieldRule : IValueHolder2<string>, IComponentModel, INamedItem
        {
            private readonly System.Reflection.FieldInfo field;

            private PresentationRule presentationRule;

            private double baseHeight;

            private string value = UndefinedValue;

            public
            FieldRule(EnumRuleSet owner, System.Reflection.FieldInfo field)
            {
                this.field = field;
            }

            public
            string
            Name => this.field.Name;

            public
            string
            Value
            {
                get => value;

                set => this.value = value;
            }

            public bool
            IsUndefined => string.IsNullOrEmpty(Value) || Value == UndefinedValue;

            private static string
            ScalePath(string path, double factor)
            {
                // Numbers must be separate, space-delimited tokens; any other token is left as is.
                // After "A" or "a" only the two radii are scaled, and the i += 5 skips the
                // rotation and both flags, so the endpoint is scaled next. Factor 2: "M 0 0 A 5 5
                // 0 0 1 10 10" gives "M 0 0 A 10 10 0 0 1 20 20".
                var parts = path.Split(' ');
                for (var i = 0; i < parts.Length; ++i)
                {
                    if (parts[i] == @"A" || parts[i] == @"a")
                    {
                        if (double.TryParse(parts[i + 1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var radius))
                            parts[i + 1] = (radius * factor).ToString(CultureInfo.InvariantCulture);
                        if (double.TryParse(parts[i + 2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var radiusY))
                            parts[i + 2] = (radiusY * factor).ToString(CultureInfo.InvariantCulture);
                        i += 5;
                    }
                    else if (double.TryParse(parts[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
                        parts[i] = (number * factor).ToString(CultureInfo.InvariantCulture);
                }

                return string.Join(" ", parts);
            }

            public GeometryIcon
            BuildPresentationRule(int priority, CounterBlock size)
            {
                if (IsUndefined)
                    return default;
                // The value has the form "path|key=value;key=value". Only linejoin is read,
                // case-insensitively, and a value that cannot be parsed falls back to Miter.
                var parts  = Value.Split('|');
                var path  = parts[0];
                var lineJoin = System.Windows.Media.PenLineJoin.Miter;
                if (parts.Length > 1)
                {
                    foreach (var option in parts[1].Split(';'))
                    {
                        var pair = StringTools.SplitKeyValueTrimmed(option, '=', null, null);
                        if (pair.Key.ToLower() == @"linejoin")
                            lineJoin = EnumParser<System.Windows.Media.PenLineJoin>.ParseOrNull(pair.Value) ?? default;
                    }
                }

                // The unscaled height is measured once on the first build, and later builds reuse
                // it.
                if (baseHeight == 0) baseHeight = new GeometryIcon(System.Windows.Media.Geometry.Parse(path), System.Windows.Media.PenLineJoin.Miter).DrawingSize.Height;
                // Scales the path so its height matches size.Count: a base height of 16 and a
                // Count of 24 give a factor of 1.5.
                path = ScalePath(path, size.Count / baseHeight);
                return new GeometryIcon(System.Windows.Media.Geometry.Parse(path), lineJoin);
            }
        }
    }

    private EnumRuleSet
    GetRuleSet(System.Type type)
    {
        if (!ruleSets.TryGetValue(type, out var ruleSet))
        {
            // Types without the attribute are cached as null, so the attribute is looked up only
            // once per type and HasRule returns false.
            if (type.GetCustomAttributes(typeof(SettingAttribute), true)?.FirstOrDefault() is SettingAttribute attribute)
                ruleSet = AddRuleSet(type, attribute.Label, attribute.Priority);
            ruleSets[type] = ruleSet;
        }

        return ruleSet;
    }

    public bool HasRule(System.Type type)
    {
        return GetRuleSet(type) != null;
    }

    /// <summary>
    ///   Registers a rule set for an enum type under the given settings path.</summary>
    /// <param name='type'>
    ///   The enum type.
    ///   <para>Type: <see cref="System.Type" /></para>
    /// </param>
    /// <param name='path'>
    ///   Settings path of the rule set.
    ///   <para>Type: <see cref="System.String" /></para>
    /// </param>
    /// <param name='priority'>
    ///   Priority of the rule set.
    ///   <para>Type: <see cref="System.Int32" /></para>
    /// </param>
    public void
    RegisterRule(System.Type type, string path, int priority)
    {
        AddRuleSet(type, path, priority);
    }

    private EnumRuleSet
    AddRuleSet(System.Type type, string path, int priority)
    {
        var ruleSet = new EnumRuleSet(type, priority);
        // Registering a type again replaces its dictionary entry with the new, undefined set.
        folder.RegisterVirtualEntry(path, ruleSets[type] = ruleSet, VirtualFolder.ConflictPolicy.Strict);
        // Before Attach no document is set, so the rules stay UNDEFINED until LoadTree fills them.
        if (document != null)
        {
            var storedFolder = document.Root.FindItemByPath<VirtualFolder>(path, out var matchedLength);
            // Stored values are loaded only when the whole path matches, not just a parent folder.
            if (storedFolder != null && matchedLength == path.Length)
                ChunkHostBase.SubtreeSync.LoadNode(document, ruleSet, storedFolder, new SettingsDocument.SettingLinkResolver(document), ChunkHostBase.CreateDefaultSerializer());
        }

        return ruleSet;
    }

    /// <summary>
    ///   Creates a settings document that holds the current rules.</summary>
    /// <returns>
    ///   The new settings document.
    ///   <para>Type: <see cref="SettingsDocument" /></para>
    /// </returns>
    public SettingsDocument
    CreateSnapshot()
    {
        var result = new SettingsDocument(false);
        ChunkHostBase.SubtreeSync.SaveTree(result.Root, folder, null, ChunkHostBase.CreateDefaultSerializer());
        return result;
    }

    public bool
    HasUndefinedRules => ruleSets.Values.Any(ruleSet => ruleSet?.HasUndefinedValues ?? false);

    /// <summary>
    ///   Attaches the settings document and loads the registered rules from it.</summary>
    /// <param name='settings'>
    ///   The settings document.
    ///   <para>Type: <see cref="SettingsDocument" /></para>
    /// </param>
    public void
    Attach(SettingsDocument settings)
    {
        document = settings;
        ChunkHostBase.SubtreeSync.LoadTree(settings, folder, settings.Root, new SettingsDocument.SettingLinkResolver(settings), ChunkHostBase.CreateDefaultSerializer());
    }

    /// <summary>
    ///   Gets the geometry for an enum value.</summary>
    /// <param name='value'>
    ///   The enum value.
    ///   <para>Type: <see cref="System.Object" /></para>
    /// </param>
    /// <param name='size'>
    ///   Size information used to scale the geometry.
    ///   <para>Type: <see cref="CounterBlock" /></para>
    /// </param>
    public GeometryIcon
    GetPresentation(object value, CounterBlock size)
    {
        if (value == null)
            return default;
        var type = value.GetType();
        // Enum values outside the int range make Convert.ToInt32 throw.
        return GetRuleSet(type)?.GetPresentationGeometry(System.Convert.ToInt32(value), size) ?? default;
    }
}
