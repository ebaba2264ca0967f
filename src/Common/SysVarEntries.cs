/*
 * Describes one board's settings as public fields that can be filled from XML. Elements named
 * GDBServerAdditionalPath are routed into AdditionalPath with a PATH prefix. Clone gives a shallow
 * copy, and the command and verbosity fields carry defaults.
 */
using BSPEngine;
using System.Xml.Serialization;

public class BspConfig
{
    public string Identifier;
    public string DisplayName;
    public string Description;
    public ParameterDef[] Parameters;
    public string ToolPath;
    public string Toolchain;
    public VariableBinding Variables;
    public int Priority;
    public string AdditionalPath;
    public string EntryPoint;
    public string[] Arguments;
    public bool IsHidden;
    public bool IsDefault;
    public bool IsEnabled;
    public int Timeout;
    public string Script;
    public string Gdbserver;
    public string GdbPath;
    public string LinkerScript;
    public string Cpu;
    public bool RequiresReset;
    public string Memory;
    public bool UseSemihosting;
    public DebugSetup Debug;
    public string Loader;
    public PropertyList Properties;
    public LaunchInfo Launch;
    public bool Verbose;
    public bool Quiet;
    public bool Silent;
    public ActionItem[] Actions;
    public FileRule[] FileRules;
    public string Host;
    public string Port;
    public string Protocol;
    public string Interface;
    public ProjectFilter.FilterEntry[] Filters;
    public string Reset;
    public string Init;
    public string Finish;

    /// <summary>
    /// The getter returns null so the serializer writes nothing back. Elements are consumed only
    /// through the setter.
    /// </summary>
    [XmlAnyElement("GDBServerAdditionalPath")]
    public System.Xml.XmlNode[] AdditionalPaths
    {
        get
        {
            return null;
        }
        set
        {
            // Only the first node is used. Text "C:\tools" becomes "PATH=%PATH%;C:\tools". If
            // reading InnerText throws, the exception is caught and AdditionalPath keeps its
            // previous value.
            if (value != null && value.Length >= 1)
                try
                {
                    AdditionalPath = "PATH=%PATH%;" + value[0].InnerText;
                }
                catch
                {
                }
        }
    }

    /// <summary>
    /// MemberwiseClone copies fields shallowly, so arrays and referenced objects such as Actions or
    /// Debug are shared by the clone and the original.
    /// </summary>
    public BspConfig Clone()
    {
        return (BspConfig)MemberwiseClone();
    }

    /// <summary>
    /// Default monitor commands and verbosity, applied when nothing else assigns them.
    /// </summary>
    public string DetachCommand = "mon detach";
    public string ResetCommand = "mon reset";
    public Verbosity Mode = Verbosity.Low;
}
