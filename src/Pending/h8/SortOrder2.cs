// Pending copy of SortOrder2 as declared in the contract file ESPFetcher.2.cs; BuildMessage and LexicalToken use it.
public enum SortOrder2 : int {
    None = 0,
    Ascending = 1,
    Descending = 2,
}
