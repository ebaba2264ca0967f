// Pending (H19): IFlagsProvider from Core/Core/Shared/SharedInterfaces.cs (out of the build): what
// CommandSuggestionProvider implements and IWorkspace2.Lookup returns. Delete once that file is in.
public interface IFlagsProvider
{
    bool IsEnabled { get; }
    bool IsVisible { get; }
    CompletionItem[] GetItems(CommandSnapshot snapshot);
}
