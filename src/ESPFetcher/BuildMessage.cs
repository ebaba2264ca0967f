/*
 * A build diagnostic holding a type, category, code, a primary location and optional extra
 * locations and notes. AppendTo renders it as one header line, then one tab-indented line for each
 * extra location and each note.
 */
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.Parsing.BuildLog;

public struct BuildMessage
{
    public ParsedBuildMessageType Type;
    public string Message;
    public string Category;
    public string Code;
    public FileLocation2 Location;
    public FileLocation2[] Locations;
    public ContextNote[] Notes;
    /// <summary>
    /// Maps Error to Ascending and Warning to Descending; every other type gives None.
    /// </summary>
    public SortOrder2 Severity
    {
        get
        {
            switch (Type)
            {
                case ParsedBuildMessageType.Error:
                    return SortOrder2.Ascending;
                case ParsedBuildMessageType.Warning:
                    return SortOrder2.Descending;
                default:
                    return SortOrder2.None;
            }
        }
    }

    public void AppendTo(StringBuilder sb)
    {
        // Header example: [Error Cat C42 path:3:5] text. The location is written in full
        // path:line:offset form.
        sb.AppendLine(string.Format("[{0} {1} {2} {3}] {4}", Type, Category, Code, Location.ToFullLocation(), Message));
        foreach (var tr in Locations.EnsureNotNull())
            sb.AppendLine("\t" + tr.ToFullLocation());
        foreach (var tr in Notes.EnsureNotNull())
            sb.AppendLine("\t" + tr.Format());
    }

}
