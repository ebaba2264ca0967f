/*
 * Wraps a directory path as a file location whose file name and extension are filled in later
 * through their setters.
 */
using MeldeTia.Tools;

public class TextItem : IFileLocation
{
    private readonly string _directory;
    public TextItem(string directory)
    {
        _directory = directory;
    }

    public string Directory
    {
        get { return _directory; }
    }

    private string _fileName;
    public string FileName
    {
        get { return _fileName; }
        set { _fileName = value; }
    }

    private string _extension;
    public string Extension
    {
        get { return _extension; }
        set { _extension = value; }
    }

    /// <summary>
    /// Create returns null rather than an instance when DataExtensions.IsNullOrEmpty accepts the
    /// directory, so callers must check the result before using it.
    /// </summary>
    public static IFileLocation Create(string directory)
    {
        if (DataExtensions.IsNullOrEmpty(directory))
            return null;
        else
            return new TextItem(directory);
    }
    public void Validate()
    {
    }
}
