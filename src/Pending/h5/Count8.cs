// Pending (H5): Count8 from the contract file Interop.cs (owner H3); TextRange2/SourceCoordinates need it.
public enum Count8 : int
{
    None = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
    Six = 6,
    Seven = 7,
    Eight = 8,
}
