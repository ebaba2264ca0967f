// Pending (H15): AccessKind from the contract file Interop.cs (owner H3). DependencyValueHelper.WriteValue's propagation.
[System.Flags]
public enum AccessKind : int
{
    None = 0,
    Read = 1,
    Write = 2,
    WriteIfUnbound = 4,
    UseDataContext = 8,
}
