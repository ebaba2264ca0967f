using System;

/// <summary>How EclipseProject resolves a location</summary>
[Flags]
public enum MarkerKind
{
    None = 0,
    /// <summary>Relative paths are resolved under the project's Build directory</summary>
    Error = 1,
    /// <summary>Paths that don't exist are still returned</summary>
    Warning = 2,
    /// <summary>List values are normalized ("a = b")</summary>
    Info = 4,
}
