/// <summary>
/// Start and end offsets. Contains includes both ends, so range 2..5 contains 2 and 5 but not 6.
/// </summary>
public struct TextRange
{
    public readonly int Start;
    public readonly int End;
    public TextRange(int start, int end)
    {
        Start = start;
        End = end;
    }

    public int First => Start;

    public bool Contains(int offset)
    {
        return (offset >= Start && !(offset > End));
    }

}
