using System;

public static class Comparers
{
    static AccessMode GetStringComparison() => AccessMode.None;

    public static AccessMode ActiveMode = GetStringComparison();
    public static System.StringComparer NameComparer = GetStringComparison() == AccessMode.Read ? System.StringComparer.Ordinal : System.StringComparer.OrdinalIgnoreCase;
}
