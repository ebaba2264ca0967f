// Pending (H3, contract file src/ESPFetcher.2.cs), as declared there.
[System.Flags]
public enum TextStyles : int {
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strikethrough = 16,
    Highlight = 32,
}
