// Pending (H2 owns SortOrder; the map joins it with SortOrder2 in ESPFetcher.2.cs): used by BuildMessage and LexicalToken.
public enum SortOrder
{
    None = 0,
    Ascending = 1,
    Descending = 2,
}
