using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BSPEngine
{
    /// <summary>Properties of a tool or a template, in groups (BuildFlags turns the set ones into GNU flags).</summary>
    public class PropertyList
    {
        public PropertyGroup[] PropertyGroups;
    }

    public class PropertyGroup
    {
        public string UniqueID;
        public string Name;
        public PropertyEntry[] Properties;
    }

    public class PropertyEntry
    {
        public string UniqueID;
        public string Name;
        public string GNUPrefix;
        public bool OmitPrefixIfEmpty;
    }

    /// <summary>How a toolchain's command line is made: a $$VAR$$ template and/or flags from a property list.</summary>
    public class VariableBinding
    {
        public string ToolchainOptionsDefinitions;
        public PropertyList InitialToolchainOptions;
        public bool ShowMdbsMetadata;
        public string Prefix;
        public string Suffix;
    }

    /// <summary>A system variable: name and value.</summary>
    public class SysVarEntry
    {
        public string Key;
        public string Value;
    }

    public static class PropertyExpander
    {
        static readonly Regex VariableReference = new Regex(@"\$\$([^$]+)\$\$");

        /// <summary>Replaces each $$NAME$$ by its value from the first dictionary, else the second; unknown names stay.</summary>
        public static string InterpolateJsonVariables(string text, System.Collections.Generic.Dictionary<string, string> values, System.Collections.Generic.Dictionary<string, string> fallbackValues)
        {
            if (text == null)
                return null;
            return VariableReference.Replace(text, m =>
            {
                string name = m.Groups[1].Value;
                if (values != null && values.TryGetValue(name, out var value))
                    return value;
                if (fallbackValues != null && fallbackValues.TryGetValue(name, out value))
                    return value;
                return m.Value;
            });
        }
    }

    /// <summary>A regular expression kept in XML as its text.</summary>
    public class SerializableRegularExpression : IXmlSerializable
    {
        Regex _Regex;

        public SerializableRegularExpression() { }

        public SerializableRegularExpression(string expression)
        {
            Expression = expression;
        }

        public string Expression
        {
            get => _Regex?.ToString();
            set => _Regex = value == null ? null : new Regex(value);
        }

        public Match Match(string text) => _Regex.Match(text);

        public override string ToString() => Expression;

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            Expression = reader.ReadElementContentAsString();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(Expression ?? "");
        }
    }
}

// ValueSource, ExpressionValue and ProjectFilter: global, as ProjectModel.cs, DebugTypes.cs and ESPFetcher.2.cs use them without BSPEngine.
/// <summary>Source of a value in the BSP data (a stored value or an expression to evaluate).</summary>
public class ValueSource
{
    public string Value;
    public string Expression;
}

public struct ExpressionValue
{
    public string Text;
}

/// <summary>Which files a rule or a board applies to.</summary>
public class ProjectFilter
{
    public FilterEntry[] Entries;

    public class FilterEntry
    {
        public string Pattern;
        public bool IsExcluded;
    }
}

namespace MeldeTia.StringTransformations { }
namespace Dravidor.GUI.WPF.Overrides { }
