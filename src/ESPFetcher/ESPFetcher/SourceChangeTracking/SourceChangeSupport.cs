/*
 * Range-mapping helpers for any ISelectionHandler. MapRange moves both ends with TryMove, which
 * for the trackers here maps current to original, and returns TextRange2.Invalid if either end
 * fails. MapRangeEnds maps each end with Move independently. It does not require the range to sit
 * inside unchanged text, so one end can come back invalid while the other is valid.
 */
using ZalmeZa.Editor.Coordinates;

public static class TrackerExtensions
{
	public static TextRange2 MapRange(this ISelectionHandler source, TextRange2 input, bool throwIfInconsistent = true, ChangeTracker.MappingMode mode = ChangeTracker.MappingMode.Default)
	{
		var start = input.Start;
		var end = input.End;
		if (!source.TryMove(ref start, throwIfInconsistent, mode) || !source.TryMove(ref end, throwIfInconsistent, mode))
			return TextRange2.Invalid;
		return new TextRange2(start, end);
	}

	public static TextRange2 MapRangeEnds(this ISelectionHandler source, TextRange2 input, ChangeTracker.MappingMode mode, bool throwIfInconsistent = true, bool inclusiveEnd = false)
	{
		var start = input.Start;
		var end = input.End;
		var startMapped = source.Move(start, mode, throwIfInconsistent, inclusiveEnd);
		var endMapped = source.Move(end, mode, throwIfInconsistent, inclusiveEnd);
		return new TextRange2(startMapped, endMapped);
	}
}
