/*
 * Reads property assignments out of configuration file lines and produces rewritten lines for the
 * values that change. MatchProperties tests each line against the template's property classes and
 * returns MatchedProperty records, each with its line index, regex match and owning rule.
 * GenerateChanges takes those records and a map of new values, then renders replacement lines
 * through InterpolateVariables. The stored Match is reused there for the indent and for {gN} group
 * placeholders, so the records must come from MatchProperties on the same lines.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public class PropertyFileProcessor
{
    /// <summary>
    /// Keeps the regex Match so later rendering can copy the original line's groups, such as
    /// indentation.
    /// </summary>
    public struct MatchedProperty
    {
        public int LineIndex;
        public string Key;
        public string Value;
        public Match Match;
        public ConfigurationFilePropertyClass Rule;
        public override string ToString()
        {
            return Key + " = " + Value;
        }
    }

    public static MatchedProperty[] MatchProperties(string[] normalizedLines, ConfigurationFileTemplate template, IFilter filter)
    {
        // Counts matches per property name; any name found on more than one line is removed before
        // returning.
        Dictionary<string, int> duplicates = new Dictionary<string, int>();

        Dictionary<string, ConfigurationFilePropertyClass> propertyNames = new Dictionary<string, ConfigurationFilePropertyClass>();
        // Maps every property name to the class that lists it. If two classes list the same name,
        // the later class wins.
        foreach (var cls in template.PropertyClasses ?? new ConfigurationFilePropertyClass[0])
            foreach (var prop in cls.Properties ?? new string[0])
                propertyNames[prop] = cls;

        var matches = new List<MatchedProperty>();
        for (int i = 0; i < normalizedLines.Length; i++)
        {
            // Lines the filter accepts are skipped, not kept.
            if (filter != null && filter.Accepts(normalizedLines[i]))
                continue;

            // Classes are tried in template order. The first class whose match yields a property
            // it owns claims the line, and the break stops further classes.
            foreach (var cls in template.PropertyClasses ?? new ConfigurationFilePropertyClass[0])
            {
                string name = null, value = null;
                Match m = null;
                // The undefined form is tried first, and a hit gives an empty value.
                if (cls.UndefRegex != null)
                {
                    m = cls.UndefRegex.Match(normalizedLines[i]);
                    if (m.Success)
                    {
                        name = m.Groups[cls.NameIndex].Value;
                        value = "";
                    }
                }

                if (name == null && cls.NormalRegex != null)
                {
                    m = cls.NormalRegex.Match(normalizedLines[i]);
                    if (m.Success)
                    {
                        name = m.Groups[cls.NameIndex].Value;
                        value = m.Groups[cls.ValueIndex].Value;
                        // For a class that also has an undefined form, an empty captured value is
                        // read as "1", which keeps "" meaning only "undefined".
                        if (value == "" && cls.UndefRegex != null)
                            value = "1";
                    }
                }

                ConfigurationFilePropertyClass other;
                // The captured name must map back to this same class. Otherwise the line is
                // offered to the next class.
                if (name != null && value != null && propertyNames.TryGetValue(name, out other) && other.Equals(cls))
                {
                    matches.Add(new MatchedProperty
                    {
                        LineIndex = i,
                        Match = m,
                        Key = name,
                        Value = value,
                        Rule = cls
                    });

                    int count;
                    duplicates.TryGetValue(name, out count);
                    duplicates[name] = count + 1;
                    break;
                }
            }
        }

        matches.RemoveAll((v) => duplicates[v.Key] > 1);

        return matches.ToArray();
    }

    public struct GeneratedLine
    {
        public int LineNumber;
        public string Text;
        public override string ToString()
        {
            return string.Format("[{0}] {1}", LineNumber, Text);
        }
    }

    /// <summary>
    /// Properties missing from the new map, or whose new value equals the current one, produce no
    /// line. LineNumber is the zero-based index into the lines given to MatchProperties.
    /// </summary>
    public static GeneratedLine[] GenerateChanges(MatchedProperty[] parsedLines, Dictionary<string, string> newPropertyList)
    {
        List<GeneratedLine> difs = new List<GeneratedLine>();
        foreach (var property in parsedLines)
        {
            var rule = property.Rule;
            string newValue;
            if (!newPropertyList.TryGetValue(property.Key, out newValue) || newValue == property.Value)
                continue;

            // The indent falls back to a single space unless the rule names an indent group and
            // that group matched.
            string indent = " ";
            if (rule.IndentIndex > 0 && property.Match.Groups[rule.IndentIndex].Success)
                indent = property.Match.Groups[rule.IndentIndex].Value;

            string newLine = "";
            // An empty new value uses UndefTemplate when the rule has one. Otherwise it is
            // rendered through Template with an empty value.
            if (rule.UndefTemplate != null && newValue == "")
                newLine = InterpolateVariables(rule.UndefTemplate, property.Key, indent, newValue, property.Match);
            else
                newLine = InterpolateVariables(rule.Template, property.Key, indent, newValue, property.Match);

            difs.Add(new GeneratedLine() { LineNumber = property.LineIndex, Text = newLine });
        }
        return difs.ToArray();
    }

    /// <summary>
    /// A null sequence yields an empty list, and elements not of type T1 are skipped.
    /// </summary>
    static List<T1> SafeCastToList<T1>(System.Collections.IEnumerable v)
    {
        List<T1> r = new List<T1>();
        if (v != null)
            foreach (var x in v)
                if (x is T1)
                {
                    T1 t1 = (T1)x;
                    r.Add(t1);
                }
        return r;
    }

    /// <summary>
    /// Splits at the first occurrence of the splitter. "3:abc" gives ("3", "abc"), while a string
    /// without the splitter, or null, gives the two defaults.
    /// </summary>
    static KeyValuePair<string, string> SplitPair(string v, char splitter, string defLeft = null, string defRight = null)
    {
        int iColon = v?.IndexOf(splitter) ?? -1;
        if (iColon == -1)
            return new KeyValuePair<string, string>(defLeft, defRight);
        return new KeyValuePair<string, string>(v.Substring(0, iColon), v.Substring(iColon + 1));
    }

    /// <summary>
    /// Placeholders are {0} name, {1} indent, {2} value, {name}, {value}, and {gN} or {gN:default}
    /// for regex group N. Any other content throws. Template "{1}set {name}={value}" with indent "
    /// ", name "X", value "5" gives "  set X=5".
    /// </summary>
    static string InterpolateVariables(string template, string name, string indent, string value, Match m)
    {
        string[] positional = new string[] { name, indent, value };

        // Matches one brace-delimited token with no nested braces inside.
        Regex rx = new Regex(@"\{[^{}]+\}");

        List<Group> groups = SafeCastToList<Group>(m?.Groups);
        string result = template;

        List<Match> placeholders = SafeCastToList<Match>(rx.Matches(template));
        // Placeholders are replaced from the rightmost first, so each splice leaves the indices of
        // earlier placeholders valid.
        placeholders.Sort((left, right) => right.Index.CompareTo(left.Index));
        foreach (Match placeholder in placeholders)
        {
            string content = placeholder.Value.Trim(new char[] { '{', '}' });
            string toSub = null;
            int ipos;
            if (Int32.TryParse(content, out ipos))
            {
                if (ipos < 0 || ipos >= positional.Length)
                    throw new Exception(string.Format("Invalid index {0} in {1}", ipos, template));
                toSub = positional[ipos];
            }
            else if (content.StartsWith("g"))
            {
                // "g3:x" gives group key "3" with default "x". "g3" gives key "3" with default "".
                var pair = SplitPair(content.Substring(1), ':', content.Substring(1), "");
                if (!Int32.TryParse(pair.Key, out ipos) || ipos < 0)
                    throw new Exception("Invalid group index: " + content + " in " + template);
                // A group index at or past the match's group count, or a missing match, falls back
                // to the default text.
                if (groups != null && ipos >= 0 && ipos < groups.Count)
                    toSub = groups[ipos].Value ?? pair.Value;
                else
                    toSub = pair.Value;
            }
            else if (content == "name")
                toSub = name;
            else if (content == "value")
                toSub = value;
            else
                throw new Exception("Unknown format argument: " + content + " in " + template);
            result = result.Substring(0, placeholder.Index) + toSub + result.Substring(placeholder.Index + placeholder.Length);
        }
        return result;
    }
}
