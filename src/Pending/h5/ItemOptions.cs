// Pending (H5): ItemOptions from the contract file Interop.cs (owner H3), plus the members ShowErrors and Files that CommandSuggestionProvider and CompletionSearch use.
public enum ItemOptions : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Hidden = 8,
    Locked = 16,
    ShowErrors = 32,     // CommandSuggestionProvider: report listing errors instead of skipping the directory
    Files = Read | Write, // CompletionSearch clears these (PATH programs) once the word has a directory prefix
}
