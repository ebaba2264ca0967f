/// <summary>
/// Four mutable integer edge sizes, in left, top, right, bottom order.
/// </summary>
public struct Padding
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public Padding(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }
}
