/*
 * Tags a span given by start and length with an enum kind. End is derived as Start + Length, so
 * start 3 with length 4 gives End 7 and ToString "3..7: Kind".
 */
using System;

public struct EnumRange<T> where T : struct, Enum
{
    public readonly T Kind;
    public readonly int Start;
    public readonly int Length;

    public EnumRange(T kind, int start, int length)
    {
        Kind = kind;
        Start = start;
        Length = length;
    }

    public int End
    {
        get { return Start + Length; }
    }

    public override string ToString()
    {
        return string.Format("{0}..{1}: {2}", Start, Start + Length, Kind);
    }
}
