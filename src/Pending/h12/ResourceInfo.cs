// Copy from Interop.cs (out of the build until H3 brings it in): a named snippet or file (Tags = its lines).
public struct ResourceInfo
{
    public string Name;
    public string Id;
    public string[] Tags;
    public ScanRequest Info;
    public int[] Codes;
}
