/// <summary>
/// Holds a host, a user name and a path as plain public fields.
/// </summary>
public struct ConnectionInfo
{
    public string Host;
    public string UserName;
    public string Path;
}
