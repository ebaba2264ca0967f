// Pending copy (H6) of the declaration in Interop.cs (contract file, H3).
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
