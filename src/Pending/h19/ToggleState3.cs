// Pending (H19): ToggleState3 from the contract file ESPFetcher.2.cs (owner H3/H16), for ItemGroup. Delete once it is in the build.
public enum ToggleState3 : int {
    Off = 0,
    On = 1,
}
