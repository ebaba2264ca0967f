/*
 * Plain data records for a board support package document: package metadata holding an array of
 * board configurations, plus small records for configuration sections, debug setup, launch
 * commands, parameter definitions and groups, value bindings, action items and input/output file
 * rules. The only behaviour is string formatting in two structs.
 */
using BSPEngine;
using System.Xml.Serialization;

public class BspDocument
{
    public string Name;
    public string Vendor;
    public string Family;
    public BspConfig[] Boards;
    public string Version;
    public string Url;
    public string Author;
    public string License;
    public bool IsPublic;
    public string Changelog;
    public string Notes;
    /// <summary>
    /// Starts as "1.0" and keeps that value unless a reader or caller overwrites it.
    /// </summary>
    public string SchemaVersion = "1.0";
}

public class ConfigSection
{
    public ValueSource Source;
    public string Name;
}

public class DebugSetup
{
    public ValueSource Target;
    public SysVarEntry[] OnConnect;
    public SysVarEntry[] OnReset;
    public string LoadCommand;
}

public class LaunchInfo
{
    public string Executable;
    public string Arguments;
}

public struct FieldSpec
{
    public string Host;
    public string Port;
    public string Path;

    /// <summary>
    /// The path part is dropped when Path is null or empty: Host "h", Port "3333" gives "h:3333",
    /// and with Path "p" it gives "h:3333:p".
    /// </summary>
    public override string ToString()
    {
        if (string.IsNullOrEmpty(Path))
            return Host + ":" + Port;
        return Host + ":" + Port + ":" + Path;
    }
}

public class ParameterDef
{
    public string Name;
    public string Label;
    public string Prompt;
    public FieldSpec[] Options;
    public string DefaultValue;
    public int Order;
}

public struct ValueBinding
{
    public ParameterDef Definition;
    public ExpressionValue Expression;
    public int? Index;
    public object Payload;

    public override string ToString()
    {
        return Expression.Text;
    }
}

public class ParameterGroup
{
    public string Identifier;
    public string Title;
    public string Category;
    public ParameterDef[] Parameters;
}

public class ActionItem
{
    public string Label;
    public ValueSource Value;
    public string[] Commands;
    public string[] Arguments;
    public string Condition;
    public string Message;
    /// <summary>
    /// XmlIgnore keeps the runtime handle out of XML serialization, so it is never read from or
    /// written to the document.
    /// </summary>
    [XmlIgnore]
    public IScopeHandle Runner;
}

public class FileRule
{
    public string Input;
    public string Output;
}
