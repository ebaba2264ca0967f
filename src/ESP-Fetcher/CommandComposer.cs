/*
 * Turns a variable binding and property values into a command-line option string, and splits such
 * strings back into arguments. ComposeCommand joins interpolated toolchain options with the flags
 * that BuildFlags renders from the binding's property list. SplitArguments tokenizes on spaces
 * outside double quotes.
 */
using System.Collections.Generic;
using System.Text;
using BSPEngine;

public static class CommandComposer
{
    /// <summary>
    /// Returns null when the binding has neither option definitions nor initial options. Otherwise
    /// it returns the interpolated options, the property flags, or both joined by one space,
    /// leaving out whichever part is null or empty.
    /// </summary>
    public static string ComposeCommand(VariableBinding binding, Dictionary<string, string> variables, Dictionary<string, string> propertyValues)
    {
        string toolchainOptions = null;
        if (binding.ToolchainOptionsDefinitions != null)
            toolchainOptions = PropertyExpander.InterpolateJsonVariables(binding.ToolchainOptionsDefinitions, variables, propertyValues);
        else if (binding.InitialToolchainOptions == null)
            return null;

        string propertyFlags = null;
        if (binding.ShowMdbsMetadata && binding.InitialToolchainOptions != null)
        {
            propertyFlags = BuildFlags(binding.Prefix, binding.Suffix, binding.InitialToolchainOptions, propertyValues, variables);
        }

        if (string.IsNullOrEmpty(propertyFlags))
            return toolchainOptions;
        if (string.IsNullOrEmpty(toolchainOptions))
            return propertyFlags;
        return toolchainOptions + " " + propertyFlags;
    }

    /// <summary>
    /// Each property is looked up under group UniqueID plus property UniqueID with no separator, so
    /// group "grp" and property "opt" give key "grpopt". Properties absent from the dictionary
    /// contribute nothing. A prefix gets a trailing space if it lacks one, and a suffix is
    /// separated by a space.
    /// </summary>
    public static string BuildFlags(string prefix, string suffix, PropertyList definition, Dictionary<string, string> properties, Dictionary<string, string> variables)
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
                    // Only values that contain "$$" go through variable interpolation, and only
                    // when variables are supplied.
                    if (propVal != null && propVal.Contains("$$") && variables != null)
                        propVal = PropertyExpander.InterpolateJsonVariables(propVal, variables, null);

                    // A separator space is added only when the text so far does not already end in
                    // one.
                    if (sb.Length != 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');
                    if (prop.GNUPrefix != null)
                    {
                        // The GNU prefix is written even for an empty value unless
                        // OmitPrefixIfEmpty is set.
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

    /// <summary>
    /// Quote characters toggle quoting and stay in the tokens, and runs of spaces yield no empty
    /// tokens. The input a "b c"  d gives a, "b c" and d. A null line gives an empty list.
    /// </summary>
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
