using System.Collections.Generic;
using System.Text;
using BSPEngine;

public static class CommandComposer
{
    public static string ComposeCommand(VariableBinding binding, Dictionary<string, string> properties, Dictionary<string, string> translationSettings)
    {
        string toolchainOptions = null;
        if (binding.ToolchainOptionsDefinitions != null)
            toolchainOptions = PropertyExpander.InterpolateJsonVariables(binding.ToolchainOptionsDefinitions, properties, translationSettings);
        else if (binding.InitialToolchainOptions == null)
            return null;

        string properties1 = null;
        if (binding.ShowMdbsMetadata && binding.InitialToolchainOptions != null)
        {
            properties1 = BuildFlags(binding.Prefix, binding.Suffix, binding.InitialToolchainOptions, translationSettings, properties);
        }

        if (string.IsNullOrEmpty(properties1))
            return toolchainOptions;
        if (string.IsNullOrEmpty(toolchainOptions))
            return properties1;
        return toolchainOptions + " " + properties1;
    }

    public static string BuildFlags(string prefix, string suffix, PropertyList definition, Dictionary<string, string> properties, Dictionary<string, string> IdeVarsDefinitions)
    {
        StringBuilder sb = new StringBuilder();
        if (!string.IsNullOrEmpty(prefix))
        {
            sb.Append(prefix);
            if (!prefix.EndsWith(" "))
                sb.Append(" ");
        }

        foreach (var group in definition.PropertyGroups)
        {
            foreach (var prop in group.Properties)
            {
                string propVal;
                string fullName = prop.UniqueID;
                if (!string.IsNullOrEmpty(group.UniqueID))
                    fullName = group.UniqueID + prop.UniqueID;
                if (properties.TryGetValue(fullName, out propVal))
                {
                    if (propVal != null && propVal.Contains("$$") && IdeVarsDefinitions != null)
                        propVal = PropertyExpander.InterpolateJsonVariables(propVal, IdeVarsDefinitions, null);

                    if (sb.Length != 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');
                    if (prop.GNUPrefix != null)
                    {
                        if (!prop.OmitPrefixIfEmpty || !string.IsNullOrEmpty(propVal))
                            sb.Append(prop.GNUPrefix);
                    }
                    if (propVal != null)
                        sb.Append(propVal);
                }
            }
        }

        if (!string.IsNullOrEmpty(suffix))
        {
            if (sb.Length > 0)
                sb.Append(' ');
            sb.Append(suffix);
        }
        return sb.ToString();
    }

    public static List<string> SplitArguments(string line)
    {
        int last = 0;
        bool quoted = false;
        var r = new List<string>();
        if (line == null)
            return r;
        for (int i = 0; i < line.Length; i++)
            if (line[i] == '"')
                quoted = !quoted;
            else if (line[i] == ' ' && !quoted)
            {
                if (i != last)
                    r.Add(line.Substring(last, i - last));
                last = i + 1;
            }

        if (last != line.Length)
            r.Add(line.Substring(last));

        return r;
    }
}
