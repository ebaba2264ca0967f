// Pending (H19): IFlagsProvider and IFileLocation from Core/Core/Shared/SharedInterfaces.cs (out of the build): what
// CommandSuggestionProvider implements and IWorkspace2.Lookup returns; SuggestionDescriptionPopup shows. Delete once that file is in.
public interface IFlagsProvider
{
    bool IsEnabled { get; }
    bool IsVisible { get; }
    CompletionItem[] GetItems(CommandSnapshot snapshot);
}

// Pending (H19): IFileLocation from the same file, for SuggestionDescriptionPopup (and TextItem).
public interface IFileLocation
{
    string Directory { get; }
    string FileName { get; }
    string Extension { get; }
    void Validate();
}
