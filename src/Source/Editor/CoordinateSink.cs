/*
 * Adapts a delegate into a position target. When passed to SourceText.MapToCoordinates, Count is
 * read as the offset and Position receives the resulting line and column.
 */
using System;
using ZalmeZa.Editor.Coordinates;

public class CoordinateSink : ICountable, IPositionSetter
{
    private Action<SourceCoordinates> _setter;
    private readonly int _count;

    public CoordinateSink(int count, Action<SourceCoordinates> setter)
    {
        _count = count;
        _setter = setter;
    }

    public int Count
    {
        get { return _count; }
    }

    public SourceCoordinates Position
    {
        set { _setter(value); }
    }
}
