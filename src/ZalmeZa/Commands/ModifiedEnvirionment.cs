using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace ZalmeZa.Commands
{
    /// <summary>
    /// Changes applied to the inherited environment of a command: variable assignments (whose values may reference
    /// the previous value as %VAR% or $VAR) and setup scripts run before the command.
    /// </summary>
    [Serializable]
    public class ModifiedEnvirionment
    {
        public List<Record> Records = new List<Record>();
        public List<string> EnvironmentSetupFiles;

        [Serializable]
        public class Record
        {
            public string VariableName;
            public string Value;

            /// <summary>Parses a "NAME=value" line; a line without '=' gives a variable with an empty value.</summary>
            public static Record FromString(string line)
            {
                line = (line ?? "").Trim();
                int index = line.IndexOf('=');
                if (index < 0)
                    return new Record { VariableName = line, Value = "" };
                return new Record { VariableName = line.Substring(0, index).Trim(), Value = line.Substring(index + 1).Trim() };
            }

            public override string ToString() => VariableName + "=" + Value;
        }

        /// <summary>The setup files and assignments, one per line; equal environments give equal strings.</summary>
        public string ToMultiLineString()
        {
            var sb = new StringBuilder();
            foreach (var file in EnvironmentSetupFiles ?? Enumerable.Empty<string>())
                sb.AppendLine("call " + file);
            foreach (var record in Records ?? Enumerable.Empty<Record>())
                sb.AppendLine(record.ToString());
            return sb.ToString();
        }

        public override string ToString() => ToMultiLineString();
    }

    /// <summary>An environment preset the user picks by name (e.g. in the smart terminal).</summary>
    [Serializable]
    public class NamedEnvironment : ModifiedEnvirionment
    {
        public string Name { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>A custom action (e.g. a command line) that runs on one host: the local computer or <see cref="RemoteHost"/>.</summary>
    [Serializable]
    public abstract class CustomActionWithSingleHost
    {
        /// <summary>Null for the local computer.</summary>
        public RemoteHostSettings RemoteHost;

        [XmlIgnore]
        public abstract int IconIndex { get; }
    }
}
