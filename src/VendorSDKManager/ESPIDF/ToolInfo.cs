// One tool version unpacked under the tool directory (<tool directory>/tools/<name>/<version>).
public class ToolInfo
{
    public readonly ToolKind Key;
    public readonly string Version;
    public readonly string ExtractionPath;

    public ToolInfo(ToolKind key, string version, string extractionPath)
    {
        Key = key;
        Version = version;
        ExtractionPath = extractionPath;
    }

    public override string ToString() => Key + " " + Version;
}
