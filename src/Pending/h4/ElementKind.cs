// Pending (H3, contract file src/ESPFetcher.2.cs), as declared there.
public enum ElementKind : int {
    Empty = 0,
    Text = 1,
    Number = 2,
    Boolean = 3,
    Date = 4,
    Array = 5,
    Object = 6,
    Null = 10,
    Undefined = 10,
    Binary = 12,
    Guid = 13,
    Unknown = 15,
}
