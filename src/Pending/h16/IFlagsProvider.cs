// Pending (H16): the plain declaration the contract files (ESPFetcher.2.cs, Interop.cs) name; the real one is in
// src/Core/Core/Shared/SharedInterfaces.cs, still out of the build (H21 added its members, as declared there, for
// CompletionSearch). Delete this file when that one is in.
public interface IFlagsProvider
{
    bool IsEnabled { get; }
    bool IsVisible { get; }
    CompletionItem[] GetItems(CommandSnapshot snapshot);
}
