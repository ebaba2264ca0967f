/*
 * Describes one edit: the source range from SourceStart to SourceEnd is replaced by text that ends
 * at TargetEnd. It maps pre-edit positions to post-edit ones. Positions before SourceStart keep
 * their value, positions inside the range collapse to TargetEnd, and positions after it keep their
 * delta from SourceEnd. Merge folds two consecutive pure insertions, or two pure deletions, into a
 * single mapping.
 */
using ZalmeZa.Editor.Coordinates;

public struct SpanMapping
{
	public readonly SourceCoordinates SourceStart;  //start of the changed original range in SourceText
	public readonly SourceCoordinates SourceEnd;    //end of the same range within the source document
	public readonly SourceCoordinates TargetEnd;   //end of the range within the drived document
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
			return SourceStart.Line == SourceEnd.Line && SourceStart.Line == TargetEnd.Line;
		}
	}
	public TextDelta GetShift()
	{
		// Uses the TextDelta rule, so a delta that spans lines carries an absolute column.
		return TargetEnd - SourceEnd;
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
			return SourceStart == TargetEnd;
		}
	}
	public SpanMapping(SourceCoordinates aStart, SourceCoordinates aOriginalEnd, SourceCoordinates aTargetEnd)
	{
		this.SourceStart = aStart;
		this.SourceEnd = aOriginalEnd;
		this.TargetEnd = aTargetEnd;
	}
	public override string ToString()
	{
		return string.Format("[{0} .. {1}] => {2}", this.SourceStart, this.SourceEnd, this.TargetEnd);
	}
	/// <summary>
	/// Two insertions merge when the second starts where the first's inserted text ends. Two
	/// deletions merge when the second starts at the same point, as in a forward delete; the end is
	/// then translated back by the first deletion's extent, so deleting (0, 2)-(0, 5) and then (0,
	/// 2)-(0, 4) gives an end of (0, 7). They also merge when the second ends where the first
	/// began, as in backspace. Any other pair returns null.
	/// </summary>
	public static SpanMapping? Merge(SpanMapping aFirst, SpanMapping aSecond)
	{
		if (aFirst.IsSourceEmpty && aSecond.IsSourceEmpty)
		{
			if (aSecond.SourceStart == aFirst.TargetEnd)
				return new SpanMapping(aFirst.SourceStart, aFirst.SourceStart, aSecond.TargetEnd);
		}
		else if (aFirst.IsTargetAtSourceStart && aSecond.IsTargetAtSourceStart)
		{
			if (aSecond.SourceStart == aFirst.TargetEnd)
				return new SpanMapping(aFirst.SourceStart, aSecond.SourceEnd + (aFirst.SourceEnd - aFirst.TargetEnd), aFirst.SourceStart);
			if (aSecond.SourceEnd == aFirst.SourceStart)
				return new SpanMapping(aSecond.SourceStart, aFirst.SourceEnd, aSecond.SourceStart);
		}
		return null;
	}
	public bool MapRange(ref TextRange2 range)
	{
		SourceCoordinates newStart;
		bool startMapped = TryMap(range.Start, out newStart);
		SourceCoordinates newEnd;
		bool endMapped = TryMap(range.End, out newEnd);
		// Assigns when either endpoint moved; an endpoint that was not mapped keeps its original
		// value from TryMap.
		if (startMapped | endMapped)
			range = new TextRange2(newStart, newEnd);
		return startMapped | endMapped;
	}
	/// <summary>
	/// For the edit (2, 3)-(2, 8) =&gt; (2, 5), the position (2, 10) maps to (2, 7) and (4, 1)
	/// stays (4, 1). Invalid positions and positions before SourceStart return false and stay
	/// unchanged.
	/// </summary>
	public bool TryMap(SourceCoordinates position, out SourceCoordinates result)
	{
		result = position;
		if (position.Valid && position >= SourceStart)
		{
			if (position > SourceEnd)
				result = TargetEnd + (position - SourceEnd);
			else
				result = TargetEnd;
			return true;
		}
		return false;
	}
}
