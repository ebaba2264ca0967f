/*
 * Keeps the two ends of a text span as ordered boundaries and moves them across one recorded edit.
 * The constructor stores the ends in ascending order and remembers whether it swapped them.
 * ShiftBoundaries updates each boundary in place for a single SpanMapping. GetSpan then rebuilds
 * the span in its original orientation. AdvancePosition is a standalone helper that computes where
 * a coordinate lands after text is inserted at it.
 */
using System;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

public class SpanBoundaries
{
	public readonly Boundary[] Boundaries;
	public readonly bool IsReversed;

	public SpanBoundaries(TextRange2 span)
	{
		// A span whose End precedes Start is stored with End first, so Boundaries[0] is the lower
		// position; IsReversed lets GetSpan swap them back.
		if (span.End < span.Start)
		{
			IsReversed = true;
			Boundaries = new[] { new Boundary { Position = span.End, IsStart = true }, new Boundary { Position = span.Start, IsStart = false } };
		}
		else
			Boundaries = new[] { new Boundary { Position = span.Start, IsStart = true }, new Boundary { Position = span.End, IsStart = false } };
	}

	public TextRange2 GetSpan()
	{
		if (Boundaries.Length < 2)
			return TextRange2.Invalid;
		if (IsReversed)
			return new TextRange2(Boundaries[1].Position, Boundaries[0].Position);
		else
			return new TextRange2(Boundaries[0].Position, Boundaries[1].Position);
	}

	public static SourceCoordinates AdvancePosition(SourceCoordinates coordinate, string text)
	{
		if (text == null) text = "";
		// Counts the newlines and the characters after the last one, ignoring '\r'. Example: (3,5)
		// plus "ab\r\ncd" gives (4,2). Plus "xy" gives (3,7), because LastIndexOf returns -1 and
		// the whole text counts as the last line.
		int newLines = text.Count(ch => ch == '\n');
		int lastNewLine = text.LastIndexOf('\n');
		int charsInLastLine = text.Substring(lastNewLine + 1).Trim('\r').Length;
		if (newLines > 0)
		{
			coordinate.Line += newLines;
			// After a newline the offset restarts at zero before the last line's length is added.
			coordinate.CharOffset = 0;
		}
		coordinate.CharOffset += charsInLastLine;

		return coordinate;
	}

	public void ShiftBoundaries(SpanMapping mapping)
	{
		// before and after bound the replaced region, and newValue is where the replacement text
		// ends.
		var before = mapping.SourceStart;
		var after = mapping.SourceEnd;
		var newValue = mapping.TargetEnd;
		for (int i = 0; i < Boundaries.Length; i++)
		{
			// A boundary that became invalid on an earlier edit stays invalid.
			if (!Boundaries[i].Position.Valid)
				continue;
			switch (Boundaries[i].Position.CompareWithTextSpan(before, after))
			{
				case SourceCoordinates.SpanComparisonResult.SpanContains:
					Boundaries[i].Position = SourceCoordinates.Invalid;	//We do not know where to place it
					break;
				case SourceCoordinates.SpanComparisonResult.SpanEndsAt:
				case SourceCoordinates.SpanComparisonResult.SpanPreceeds:
				case SourceCoordinates.SpanComparisonResult.SpanPointsAt:
					// A start boundary with result SpanPointsAt is left in place; an end boundary
					// with that result moves with the text after the edit.
					if(Boundaries[i].IsStart && Boundaries[i].Position.CompareWithTextSpan(before, after)== SourceCoordinates.SpanComparisonResult.SpanPointsAt)
						continue;
					// The check is made before Line changes, and only a boundary on the edit's old
					// end line has its offset rebased. Example: with old end (2,10) and new end
					// (3,1), a boundary at (2,15) becomes (3,6), and one at (5,7) becomes (6,7).
					var originalLine = Boundaries[i].Position.Line == after.Line;
					Boundaries[i].Position.Line += newValue.Line - after.Line;
					if (originalLine)
					{
						var d = Boundaries[i].Position.CharOffset - after.CharOffset;
						Boundaries[i].Position.CharOffset = newValue.CharOffset + d;
					}
					break;
			}
		}
	}

	public struct Boundary
	{
		/// <summary>
		/// A mutable field, so ShiftBoundaries can update Boundaries[i].Position through the array
		/// element; a copy held in a local would change only the copy.
		/// </summary>
		public SourceCoordinates Position;
		public bool IsStart;
	}
}
