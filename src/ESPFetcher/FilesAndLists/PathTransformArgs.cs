using Dravidor.GUI.WPF.FilesAndLists;
using System;

/// <summary>
/// Describes a path passed to the path transformer.
/// </summary>
public class PathTransformArgs : EventArgs
{
    /// <summary>
    /// The current representation of the path.
    /// </summary>
    public Visibility2 Mode;
    /// <summary>
    /// The path being transformed.
    /// </summary>
    public string Path;
    /// <summary>
    /// The related variable names.
    /// </summary>
    public string RelatedVariables;
    /// <summary>
    /// Whether relative paths are requested.
    /// </summary>
    public bool RelativePaths;
    /// <summary>
    /// The file system accessor in use.
    /// </summary>
    public IFormatter FsAccessor;

    /// <summary>
    /// Checks whether the specified transformation is allowed.
    /// </summary>
    public bool HasTransformation(AutoPathTransformationTypes type)
    {
        // True if any bit of type is among the allowed flags. For a combined type, one matching
        // bit suffices.
        return (AllowedTransformations & type) != 0;
    }

    /// <summary>
    /// Takes the directory of the path in the initial mode, otherwise appends the specified part to it.
    /// </summary>
    public void Transform(string part)
    {
        // In the enum's zero mode, the path is cut to its directory and part is ignored:
        // "C:\a\b.txt" gives "C:\a". Otherwise part is appended: "C:\a" plus "x" gives "C:\a\x".
        if (Mode == default(Visibility2))
        {
            Path = System.IO.Path.GetDirectoryName(Path);
            return;
        }
        Path = System.IO.Path.Combine(Path, part);
    }

    /// <summary>
    /// The allowed path transformations.
    /// </summary>
    public AutoPathTransformationTypes AllowedTransformations = AutoPathTransformationTypes.SubstituteVariables;
}
