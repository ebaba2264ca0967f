/// <summary>
/// Position types for editing. LineRange pairs two nodes, EditPosition locates a point by line
/// node, optional token anchor and offset, and EditRange joins two such positions. Positions
/// compare their nodes and anchors by reference. NormalizeWith and DistanceBetween leave ordering
/// to an ILayoutEngine and accept a null engine, keeping the range unchanged or returning null.
/// </summary>
public struct LineRange
{
    public IProjectNode Start;
    public IProjectNode End;

    public LineRange(IProjectNode start, IProjectNode end)
    {
        Start = start;
        End = end;
    }
}

public struct EditPosition
{
    public readonly IProjectNode Line;
    public readonly ITokenRange Anchor;
    public readonly int Offset;

    public bool HasLine
    {
        get { return Line != null; }
    }

    /// <summary>
    /// Three forms: "(invalid)" when there is no line, "line K: [anchor] + offset" when there is an
    /// anchor, and otherwise a start-of-line text that ignores Offset.
    /// </summary>
    public override string ToString()
    {
        if (Line == null)
            return "(invalid)";
        if (Anchor != null)
            return string.Format("line {0}: [{1}] + {2}", Line.Key, Anchor, Offset);
        return "(start of line " + Line.Key + ")";
    }

    public EditPosition(IProjectNode line, ITokenRange anchor, int offset)
    {
        Line = line;
        Anchor = anchor;
        // int.MaxValue or a negative offset is replaced by the anchor's length, or by 0 when there
        // is no anchor.
        if (offset == int.MaxValue || offset < 0)
        {
            Offset = anchor != null ? anchor.Length : 0;
            return;
        }
        Offset = offset;
    }

    public bool IsSameAs(EditPosition other)
    {
        // Uses reference comparison, so distinct line or anchor objects with equal contents count
        // as different.
        return (object)Line == (object)other.Line && (object)Anchor == (object)other.Anchor && Offset == other.Offset;
    }

    public EditPosition WithLine(IProjectNode line)
    {
        return new EditPosition(line, Anchor, Offset);
    }
}

public struct EditRange
{
    public readonly EditPosition Start;
    public readonly EditPosition End;

    public bool IsValid
    {
        get
        {
            if (Start.HasLine)
                return End.HasLine;
            return false;
        }
    }

    public EditRange(EditPosition start, EditPosition end)
    {
        Start = start;
        End = end;
    }

    /// <summary>
    /// Swaps Start and End only when the engine reports a positive distance. A null engine or a
    /// distance of zero or less keeps the range as it is.
    /// </summary>
    public EditRange NormalizeWith(ILayoutEngine engine)
    {
        int? distance = engine == null ? (int?)null : engine.Distance(Start, End);
        if (distance.HasValue && distance.Value > 0)
            return new EditRange(End, Start);
        return this;
    }

    public bool Matches(EditRange other)
    {
        if (Start.IsSameAs(other.Start))
            return End.IsSameAs(other.End);
        return false;
    }

    public override string ToString()
    {
        return string.Format("[({0}) - ({1})]", Start, End);
    }
}

public static class PositionExtensions
{
    public static int? DistanceBetween(this ILayoutEngine engine, IProjectNode first, IProjectNode second)
    {
        if (engine == null)
            return null;
        // Both positions are line starts with no anchor and offset 0, so the distance is measured
        // between line beginnings.
        return engine.Distance(new EditPosition(first, null, 0), new EditPosition(second, null, 0));
    }
}
