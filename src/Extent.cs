/// <summary>
/// Pair of integer positions, start and end, stored without any order check.
/// </summary>
public struct Extent
{
    public int Start;
    public int End;

    public Extent(int start, int end)
    {
        Start = start;
        End = end;
    }
}
