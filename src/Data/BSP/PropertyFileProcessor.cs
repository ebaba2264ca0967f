using BSPEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public class PropertyFileProcessor
{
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
        Dictionary<string, int> duplicates = new Dictionary<string, int>();

        Dictionary<string, ConfigurationFilePropertyClass> propertyNames = new Dictionary<string, ConfigurationFilePropertyClass>();
        foreach (var cls in template.PropertyClasses ?? new ConfigurationFilePropertyClass[0])
            foreach (var prop in cls.Properties ?? new string[0])
                propertyNames[prop] = cls;

        var ar = new List<MatchedProperty>();
        for (int i = 0; i < normalizedLines.Length; i++)
        {
            if (filter != null && filter.Accepts(normalizedLines[i]))
                continue;

            foreach (var cls in template.PropertyClasses ?? new ConfigurationFilePropertyClass[0])
            {
                string name = null, value = null;
                Match m = null;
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
                        if (value == "" && cls.UndefRegex != null)
                            value = "1";
                    }
                }

                ConfigurationFilePropertyClass other;
                if (name != null && value != null && propertyNames.TryGetValue(name, out other) && other.Equals(cls))
                {
                    ar.Add(new MatchedProperty
                    {
                        LineIndex = i,
                        Match = m,
                        Key = name,
                        Value = value,
                        Rule = cls
                    });

                    int x;
                    duplicates.TryGetValue(name, out x);
                    duplicates[name] = x + 1;
                    break;
                }
            }
        }

        ar.RemoveAll((v) => duplicates[v.Key] > 1);

        return ar.ToArray();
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

    public static GeneratedLine[] GenerateChanges(MatchedProperty[] parsedLines, Dictionary<string, string> newPropertyList)
    {
        List<GeneratedLine> difs = new List<GeneratedLine>();
        foreach (var x in parsedLines)
        {
            var c = x.Rule;
            string v;
            if (!newPropertyList.TryGetValue(x.Key, out v) || v == x.Value)
                continue;

            string indent = " ";
            if (c.IndentIndex > 0 && x.Match.Groups[c.IndentIndex].Success)
                indent = x.Match.Groups[c.IndentIndex].Value;

            string newLine = "";
            if (c.UndefTemplate != null && v == "")
                newLine = InterpolateVariables(c.UndefTemplate, x.Key, indent, v, x.Match);
            else
                newLine = InterpolateVariables(c.Template, x.Key, indent, v, x.Match);

            difs.Add(new GeneratedLine() { LineNumber = x.LineIndex, Text = newLine });
        }
        return difs.ToArray();
    }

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

    static KeyValuePair<string, string> SplitPair(string v, char splitter, string defLeft = null, string defRight = null)
    {
        int iColon = v?.IndexOf(splitter) ?? -1;
        if (iColon == -1)
            return new KeyValuePair<string, string>(defLeft, defRight);
        return new KeyValuePair<string, string>(v.Substring(0, iColon), v.Substring(iColon + 1));
    }

    static string InterpolateVariables(string v, string name, string indent, string value, Match m)
    {
        string[] positional = new string[] { name, indent, value };

        Regex rx = new Regex(@"\{[^{}]+\}");

        List<Group> groups = SafeCastToList<Group>(m?.Groups);
        string result = v;

        List<Match> l = SafeCastToList<Match>(rx.Matches(v));
        l.Sort((left, right) => right.Index.CompareTo(left.Index));
        foreach (Match var in l)
        {
            string content = var.Value.Trim(new char[] { '{', '}' });
            string toSub = null;
            int ipos;
            if (Int32.TryParse(content, out ipos))
            {
                if (ipos < 0 || ipos >= positional.Length)
                    throw new Exception(string.Format("Invalid index {0} in {1}", ipos, v));
                toSub = positional[ipos];
            }
            else if (content.StartsWith("g"))
            {
                var vg = SplitPair(content.Substring(1), ':', content.Substring(1), "");
                if (!Int32.TryParse(vg.Key, out ipos) || ipos < 0)
                    throw new Exception("Invalid group index: " + content + " in " + v);
                if (groups != null && ipos >= 0 && ipos < groups.Count)
                    toSub = groups[ipos].Value ?? vg.Value;
                else
                    toSub = vg.Value;
            }
            else if (content == "name")
                toSub = name;
            else if (content == "value")
                toSub = value;
            else
                throw new Exception("Unknown format argument: " + content + " in " + v);
            result = result.Substring(0, var.Index) + toSub + result.Substring(var.Index + var.Length);
        }
        return result;
    }
}
