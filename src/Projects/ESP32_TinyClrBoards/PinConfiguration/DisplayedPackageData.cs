/*
 * Value types that bundle a path with a text section and display name, hold two optional strings,
 * and join a directory with an optional file name.
 */
using System.IO;

public struct SourceRef
{
    public string Path;
    public TextRange2 Section;
    public string DisplayName;
    public SourceRef(string item, TextRange2 section = default(TextRange2), string displayName = null)
    {
        Path = item;
        Section = section;
        // If getting the file name from the path throws, the display name falls back to a fixed
        // placeholder rather than failing construction.
        try
        {
            DisplayName = displayName ?? System.IO.Path.GetFileName(item);
        }
        catch
        {
            DisplayName = "???";
        }

    }
}

public struct StringPair
{
    public readonly string First;
    public readonly string Second;

    public StringPair(string first, string second)
    {
        First = first;
        Second = second;
    }

    /// <summary>
    /// True only when neither string is null; empty strings still count as present.
    /// </summary>
    public bool HasBoth => First != null && Second != null;
}

public struct RelativePath
{
    public readonly string Directory;
    public readonly string FileName;

    public RelativePath(string directory, string fileName)
    {
        Directory = directory;
        FileName = fileName;
    }

    public string FullPath
    {
        get
        {
            // With a null or empty file name the directory is returned unchanged; otherwise the
            // two are joined, so "a" and "b.txt" give "a\b.txt" on Windows.
            if (!string.IsNullOrEmpty(FileName))
                return Path.Combine(Directory, FileName);
            return Directory;
        }
    }
}
