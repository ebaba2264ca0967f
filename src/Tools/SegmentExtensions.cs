/// <summary>
/// Formats a SymbolDisplay's qualified text, falling back to "???" when it is null, and appends the
/// display's suffix when flags is WithSuffix (1) or greater.
/// </summary>
public static class SegmentExtensions
{
    public static string GetDisplayName(this SymbolDisplay display, int flags)
    {
        string text = display.QualifiedText ?? "???";
        if (flags >= FormatFlags.WithSuffix)
            text += display.suffix;
        return text;
    }

    private static class FormatFlags
    {
        public const int Bare = 0;
        public const int WithSuffix = 1;
    }
}
