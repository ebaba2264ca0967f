// Copy from ESPFetcher.2.cs (out of the build until H3 brings it in).
public enum Priority2 : int {
    Low = 0,
    Normal = 1,
    High = 2,
    Critical = 3,
}
