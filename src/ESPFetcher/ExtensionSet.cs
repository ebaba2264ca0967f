/// <summary>
/// Pairs an array of symbol lookups with an array of string parsers and stores both arrays as
/// given.
/// </summary>
public struct ExtensionSet
{
    public readonly ISymbolLookup[] Providers;
    public readonly IStringParser[] Finders;

    public ExtensionSet(ISymbolLookup[] providers, IStringParser[] finders)
    {
        Providers = providers;
        Finders = finders;
    }
}
