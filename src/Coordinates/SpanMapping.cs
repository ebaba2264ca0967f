using ZalmeZa.Editor.Coordinates;

public struct SpanMapping
{
	public readonly SourceCoordinates SourceStart;  //start of the changed original range in SourceText
	public readonly SourceCoordinates SourceEnd;    //end of the same range within the source document
	public readonly SourceCoordinates TargetStart;   //end of the range within the drived document
	public TextRange2 SourceRange
	{
		get
		{
			return new TextRange2(SourceStart, SourceEnd);
		}
	}
	public bool IsSingleLine
	{
		get
		{
			return SourceStart.Line == SourceEnd.Line && SourceStart.Line == TargetStart.Line;
		}
	}
	public TextDelta GetShift()
	{
		return TargetStart - SourceEnd;
	}
	private bool IsSourceEmpty
	{
		get
		{
			return SourceStart == SourceEnd;
		}
	}
	private bool IsTargetAtSourceStart
	{
		get
		{
			return SourceStart == TargetStart;
		}
	}
	public SpanMapping(SourceCoordinates aStart, SourceCoordinates aOriginalEnd, SourceCoordinates SourceEnd)
	{
		this.SourceStart = aStart;
		this.SourceEnd = aOriginalEnd;
		this.TargetStart = SourceEnd;
	}
	public override string ToString()
	{
		return string.Format("[{0} .. {1}] => {2}", this.SourceStart, this.SourceEnd, this.TargetStart);
	}
	public static SpanMapping? Merge(SpanMapping a1, SpanMapping a2)
	{
		if (a1.IsSourceEmpty && a2.IsSourceEmpty)
		{
			if (a2.SourceStart == a1.TargetStart)
				return new SpanMapping(a1.SourceStart, a1.SourceStart, a2.TargetStart);
		}
		else if (a1.IsTargetAtSourceStart && a2.IsTargetAtSourceStart)
		{
			if (a2.SourceStart == a1.TargetStart)
				return new SpanMapping(a1.SourceStart, a2.SourceEnd + (a1.SourceEnd - a1.TargetStart), a1.SourceStart);
			if (a2.SourceEnd == a1.SourceStart)
				return new SpanMapping(a2.SourceStart, a1.SourceEnd, a2.SourceStart);
		}
		return null;
	}
	public bool MapRange(ref TextRange2 range)
	{
		SourceCoordinates newStart;
		bool startMapped = TryMap(range.Start, out newStart);
		SourceCoordinates newEnd;
		bool endMapped = TryMap(range.End, out newEnd);
		if (startMapped | endMapped)
			range = new TextRange2(newStart, newEnd);
		return startMapped | endMapped;
	}
	public bool TryMap(SourceCoordinates position, out SourceCoordinates result)
	{
		result = position;
		if (position.Valid && position >= SourceStart)
		{
			if (position > SourceEnd)
				result = TargetStart + (position - SourceEnd);
			else
				result = TargetStart;
			return true;
		}
		return false;
	}
}
