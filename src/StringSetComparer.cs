/*
 * Chooses platform settings once, at type initialization: Windows maps to None, macOS to Write and
 * any other OS to Read, and only the Read case compares names case-sensitively.
 */
using System;

public static class Comparers
{
    static AccessMode DetectPlatform() => OperatingSystem.IsWindows() ? AccessMode.None : OperatingSystem.IsMacOS() ? AccessMode.Write : AccessMode.Read;

    public static AccessMode ActiveMode = DetectPlatform();
    public static class Current2 { public const AccessMode Windows = AccessMode.None; }
    /// <summary>
    /// DetectPlatform is called again here rather than read from ActiveMode, so reassigning
    /// ActiveMode does not change the comparer.
    /// </summary>
    public static System.StringComparer NameComparer = DetectPlatform() == AccessMode.Read ? System.StringComparer.Ordinal : System.StringComparer.OrdinalIgnoreCase;
}
