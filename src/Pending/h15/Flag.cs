// Pending (H15): Flag from the contract file Interop.cs (owner H3). FsAccessorRequestArgs.Provider.
public enum Flag : int
{
    None = 0,
    AbsoluteToRelative = 1,
    RelativeToAbsolute = 2,
}
