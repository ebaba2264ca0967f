/// <summary>
/// Immutable holder that pairs two arbitrary objects, both set once by the constructor.
/// </summary>
public struct ObjectPair
{
    public readonly object First;
    public readonly object Second;

    public ObjectPair(object first, object second)
    {
        First = first;
        Second = second;
    }
}
