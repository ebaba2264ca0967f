/// <summary>
/// Keeps a root and a name. Resolve passes only the name and the flags to the key's Combine, so
/// Root is exposed but is not used by Resolve.
/// </summary>
public class NamedResolver : IPathResolver2
{
    private readonly string _name;
    private readonly string _root;

    public NamedResolver(string root, string name)
    {
        _name = name;
        _root = root;
    }

    public string Root => _root;

    public string Resolve(FileKey key, ExtraFlags flags) => key.Combine(_name, flags);
}
