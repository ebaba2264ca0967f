using ZalmeZa.Documents;

// Key of a file in the symbol index: the file's full path text.
public struct FileKey
{
    public readonly string tdc;

    public FileKey(string text)
    {
        tdc = text;
    }

    public int gyd => tdc?.Length ?? 0;

    public string wz5(System.Enum flags) => tdc;

    public FileKey ic4() => new FileKey(tdc);

    public DocumentPath mkd() => new DocumentPath(tdc);

    public string Combine(string name, System.Enum flags) => tdc == null ? name : System.IO.Path.Combine(tdc, name);

    public static bool bc3(DocumentPath path, ref FileKey key)
    {
        if (path.FullPath == null)
            return false;
        key = new FileKey(path.FullPath);
        return true;
    }

    public override string ToString() => tdc;
}
