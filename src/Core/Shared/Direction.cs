/// <summary>
/// Where a symbol-index lookup goes: Forward = only the volume at hand, Backward = also its parent (older) volumes.
/// Not joined with Direction2 (same member names), which the contracts use for an output channel.
/// </summary>
public enum Direction
{
    Forward,
    Backward,
}
