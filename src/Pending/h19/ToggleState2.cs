// Pending (H19): ToggleState2 from the contract file Interop.cs (owner H3/H16), for ItemGroup. Delete once Interop.cs is in.
public enum ToggleState2 : int
{
    Off = 0,
    On = 1,
}
