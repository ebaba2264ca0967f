/*
 * Tracks how positions in an original text move as edits are applied, so coordinates can be mapped
 * between the original and the current text. The state is a linked list of segments. Each segment
 * is an unchanged stretch of original text, and edited text lies in the gaps between segments.
 * Extend splits, trims or removes segments through ApplyEdit and records the edit. Move and
 * MapSourceRange map original to current by summing shifts, and TryMove maps current back to
 * original. A failure during an edit marks the tracker broken; after that, mapping throws or
 * yields Unmapped, and the range tests return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

public class ChangeTracker : ISelectionExtender, ISelectionHandler
{
	private bool _Broken;
	LinkedList<ChangeSegment> _Adjustments = new LinkedList<ChangeSegment>();
	/// <summary>
	/// Each cursor caches the last segment it reached, so repeated seeks near the same place do not
	/// walk the list from its head.
	/// </summary>
	CursorTracker _InsertionCursor = new CursorTracker(), _LookupCursor = new CursorTracker();
	List<SpanMapping> _Edits = new List<SpanMapping>();

	public ChangeTracker()
	{
		// The initial segment maps every position to itself: it has zero shift from the origin and
		// a length that covers any position. ApplyEdit throws if an edit would remove the last
		// segment.
		_Adjustments.AddFirst(new ChangeSegment() { Shift = PositionDelta.Zero, Start = TrackedPosition.Origin, Length = PositionDelta.Unbounded });
	}

	public SpanMapping[] Ranges => _Edits.ToArray();

	/// <summary>
	/// start, oldEnd and newEnd are current-text positions: the edit replaces start..oldEnd with
	/// text ending at newEnd. The edit is added to _Edits only after ApplyEdit succeeds.
	/// </summary>
	public void Extend(SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd)
	{
		ApplyEdit(new TrackedPosition(start), new TrackedPosition(oldEnd), new TrackedPosition(newEnd));
		_Edits.Add(new SpanMapping(start, oldEnd, newEnd));
	}

	public bool Contains(TextRange2 range)
	{
		return Contains(new TrackedPosition(range.Start), new TrackedPosition(range.End));
	}

	public bool Check(TextRange2 range)
	{
		return Check(new TrackedPosition(range.Start), new TrackedPosition(range.End));
	}

	//Replaces the text between start and oldEnd with text ending at newEnd. Everything else gets shifted
	private void ApplyEdit(TrackedPosition start, TrackedPosition oldEnd, TrackedPosition newEnd)
	{
		try
		{
			// Segments and their positions change below, so the lookup cursor's cached node must
			// not be reused.
			_LookupCursor.Reset();
			//Both ends must not precede the start
			TrackedPosition.Subtract(oldEnd, start);
			// Subtract throws when its left side precedes its right side, so these discarded
			// results act as argument checks; a throw here also marks the tracker broken.
			TrackedPosition.Subtract(newEnd, start);

			// first is the last segment whose current start lies strictly before start. It is a
			// cursor with a null Node when start is at or before the first segment.
			var first = _InsertionCursor.SeekForward(_Adjustments, start);
			if (first.Node != null && TrackedPosition.IsAfter(first.End, oldEnd))
			{
				//The edit lies inside a single unchanged segment. Split it in two.
				var head = first.Node.Value;
				// head keeps the part before the edit. Example on a fresh tracker, replacing
				// (0,5)-(0,10) with text ending at (0,7): head gets length (0,5), and tail starts
				// at original (0,10) with shift (0,7). Original (0,12) then maps to current (0,9).
				head.Length = TrackedPosition.Subtract(start, first.Position);
				var following = first.Next();
				// tail is computed from first.Node.Value and first.End before head is stored back,
				// so both still see the untrimmed segment.
				var consumed = TrackedPosition.Subtract(oldEnd, first.Position);
				var tail = new ChangeSegment()
				{
					Start = TrackedPosition.Add(first.Node.Value.Start, consumed),
					Shift = TrackedPosition.Subtract(newEnd, first.Position),
					Length = TrackedPosition.Subtract(first.End, oldEnd)
				};
				first.Node.Value = head;
				var tailNode = _Adjustments.AddAfter(first.Node, tail);
				// Shifts are relative to the preceding segment's start. The segment after the new
				// tail therefore gets a new shift equal to its old current start minus oldEnd,
				// which moves it by newEnd minus oldEnd overall.
				if (tailNode.Next != null && following.Node != null)
				{
					var next = tailNode.Next.Value;
					next.Shift = TrackedPosition.Subtract(following.Position, oldEnd);
					tailNode.Next.Value = next;
				}
				return;
			}

			// The three cases pick the first segment the edit may cover. The edit starts before
			// every segment, or in the gap after first, or inside first, which is then cut at
			// start.
			EditCursor current;
			if (first.Node == null)
			{
				current = new EditCursor() { Node = _Adjustments.First, Position = TrackedPosition.Add(TrackedPosition.Origin, _Adjustments.First.Value.Shift) };
				_InsertionCursor.Reset();
			}
			else if (TrackedPosition.IsAtOrBefore(first.End, start))
				current = first.Next();
			else
			{
				var head = first.Node.Value;
				head.Length = TrackedPosition.Subtract(start, first.Position);
				first.Node.Value = head;
				current = first.Next();
			}

			// Removes each segment whose current end is at or before oldEnd, since its text was
			// replaced; running out of segments here throws.
			while (current.Node != null && TrackedPosition.IsAtOrBefore(current.End, oldEnd))
			{
				if (current.Node.Next == null)
					throw new Exception("Unexpected end of range");
				var next = current.Next();
				_Adjustments.Remove(current.Node);
				current = next;
			}

			if (current.Node == null)
				throw new Exception("Unexpected null range");

			// current is untouched by the edit. Only its shift is rebased onto first, so that it
			// starts at newEnd plus its old distance past oldEnd.
			if (TrackedPosition.IsAtOrAfter(current.Position, oldEnd))
			{
				var newPosition = TrackedPosition.Add(newEnd, TrackedPosition.Subtract(current.Position, oldEnd));
				var val = current.Node.Value;
				val.Shift = TrackedPosition.Subtract(newPosition, first.Position);
				current.Node.Value = val;
			}
			else
			{
				// The edit ends inside current. Its front up to oldEnd is cut off, its original
				// Start advances by the same amount, and it now starts exactly at newEnd.
				var consumed = TrackedPosition.Subtract(oldEnd, current.Position);
				// current.End and the gap below are read before val is written back to the node,
				// so they use the untrimmed length.
				var oldSegmentEnd = current.End;
				var val = current.Node.Value;
				val.Length = TrackedPosition.Subtract(current.End, oldEnd);
				val.Start = TrackedPosition.Add(val.Start, consumed);
				val.Shift = TrackedPosition.Subtract(newEnd, first.Position);

				if (current.Node.Next != null)
				{
					// The next segment keeps its old gap after current, so its shift becomes the
					// trimmed length plus that gap. Example: length (0,8), gap (0,3) and 2
					// characters consumed give a new shift of (0,9).
					var gap = TrackedPosition.Subtract(TrackedPosition.Add(current.Position, current.Node.Next.Value.Shift), oldSegmentEnd);
					var nextPosition = TrackedPosition.Add(TrackedPosition.Add(current.Position, val.Length), gap);
					var next2 = current.Node.Next.Value;
					next2.Shift = TrackedPosition.Subtract(nextPosition, current.Position);
					current.Node.Next.Value = next2;
				}
				current.Node.Value = val;
			}
		}
		catch
		{
			// The list may be half-updated at this point, so the tracker is marked broken for
			// good, and the exception still reaches the caller.
			_Broken = true;
			throw;
		}
	}

	public TextRange2 MapSourceRange(TextRange2 input)
	{
		// Requires the whole range to sit inside one unchanged stretch of original text. It then
		// maps only the start and keeps the same extent, which holds because text inside one
		// segment is never altered.
		if (_Edits.Count == 0)
			return input;
		if (!Check(input))
			throw new ArgumentException("Failed to map source file range that was interrupted by custom edits");
		var start = Move(input.Start, MappingMode.Default, true, false);
		if (!start.Valid)
			throw new Exception("Failed to map edited range");
		return new TextRange2(start, start + (input.End - input.Start));
	}

	public bool TryMove(ref SourceCoordinates coordinate, bool throwIfInconsistent = true, MappingMode mode = MappingMode.Default)
	{
		// Maps a current-text coordinate back to the original text. Returns false, leaving
		// coordinate unchanged, when the result is invalid: for example, a position in edited text
		// in Default mode, or a broken tracker with throwIfInconsistent false.
		var adjustedBack = MapToOriginal(new TrackedPosition(coordinate), throwIfInconsistent, mode);
		if (!adjustedBack.IsValid)
			return false;
		coordinate = adjustedBack.Position;
		return true;
	}

	public SourceCoordinates Move(SourceCoordinates cur, MappingMode mode, bool throwIfInconsistent = true, bool inclusiveEnd = false)
	{
		// With no recorded edits the input is returned as is. A position in removed text comes
		// back as SourceCoordinates.Invalid in Default mode.
		if (_Edits.Count == 0)
			return cur;
		return MapToCurrent(new TrackedPosition(cur), mode, throwIfInconsistent, inclusiveEnd).Position;
	}

	private TrackedPosition MapToOriginal(TrackedPosition position, bool throwIfInconsistent = true, MappingMode mode = MappingMode.Default)
	{
		if (_Broken)
		{
			if (throwIfInconsistent)
				throw new Exception("Change tracker has an inconsistent state.");
			return TrackedPosition.Unmapped;
		}

		// Finds the last segment whose current start is at or before position. Inside that
		// segment's current extent, the original position is its Start plus the same offset.
		// Otherwise the position lies in edited text: Default returns Unmapped, and Exact returns
		// the cursor's Position or End as computed.
		var cursor = _LookupCursor.SeekBackward(_Adjustments, position);
		while (true)
		{
			if (cursor.Node == null || TrackedPosition.IsAfter(cursor.Position, position))
			{
				if (mode == MappingMode.Exact)
					return cursor.Position;
				return TrackedPosition.Unmapped;
			}
			if (TrackedPosition.IsAtOrAfter(position, cursor.Position) && TrackedPosition.IsBefore(position, cursor.End))
				return TrackedPosition.Add(cursor.Node.Value.Start, TrackedPosition.Subtract(position, cursor.Position));
			if (cursor.Node.Next == null)
			{
				if (mode == MappingMode.Exact)
					return cursor.End;
				return TrackedPosition.Unmapped;
			}
			cursor = cursor.Next();
		}
	}

	/// <summary>
	/// Tests, in current coordinates, whether the range lies wholly in edited text. That holds when
	/// the range ends before the first segment's current start, or when it starts after the end of
	/// the segment found by SeekBackward and ends no later than the next segment's start.
	/// </summary>
	private bool Contains(TrackedPosition testStart, TrackedPosition testEnd)
	{
		if (_Broken)
			return false;

		var first = _LookupCursor.SeekBackward(_Adjustments, testStart);
		if (first.Node == null)
		{
			var p = _Adjustments.First;
			if (TrackedPosition.IsAtOrAfter(TrackedPosition.Add(default(TrackedPosition), p.Value.Shift), testEnd))
				return true;
			return false;
		}

		var next = first.Next();
		if (TrackedPosition.IsAtOrAfter(testStart, first.End))
		{
			if (next.Node == null || TrackedPosition.IsAtOrBefore(testEnd, next.Position))
				return true;
		}
		return false;
	}

	private TrackedPosition MapToCurrent(TrackedPosition source, MappingMode mode, bool throwIfInconsistent = true, bool inclusiveEnd = false)
	{
		if (_Broken)
		{
			if (throwIfInconsistent)
				throw new Exception("Change tracker has an inconsistent state.");
			return TrackedPosition.Unmapped;
		}

		// Walks the segments, summing shifts to get each one's current start. A source inside
		// [Start, Start+Length), or at the end when inclusiveEnd is set, maps to that start plus
		// its offset. The first segment that starts past source means source was removed text. In
		// the earlier example, original (0,7) gives (0,7) in Exact mode and Unmapped otherwise,
		// and (0,5) maps only with inclusiveEnd.
		TrackedPosition position = TrackedPosition.Origin;
		foreach (var segment in _Adjustments)
		{
			position = TrackedPosition.Add(position, segment.Shift);
			var segmentEnd = TrackedPosition.Add(segment.Start, segment.Length);
			if (TrackedPosition.IsAtOrAfter(source, segment.Start))
			{
				if (TrackedPosition.IsBefore(source, segmentEnd) || (inclusiveEnd && TrackedPosition.IsAtOrBefore(source, segmentEnd)))
				{
					var offset = TrackedPosition.Subtract(source, segment.Start);
					return TrackedPosition.Add(position, offset);
				}
			}
			if (TrackedPosition.IsAfter(segment.Start, source))
			{
				if (mode == MappingMode.Exact)
					return position;
				return TrackedPosition.Unmapped;
			}
		}
		return TrackedPosition.Unmapped;
	}

	private bool Check(TrackedPosition testStart, TrackedPosition testEnd)
	{
		if (_Broken)
			return false;

		// Tests, in original coordinates, whether one segment holds both testStart and testEnd.
		// Ending exactly at a segment's end still counts as inside.
		foreach (var segment in _Adjustments)
		{
			var segmentEnd = TrackedPosition.Add(segment.Start, segment.Length);
			if (TrackedPosition.IsAtOrAfter(testStart, segment.Start) && TrackedPosition.IsBefore(testStart, segmentEnd))
				return TrackedPosition.IsAtOrBefore(testEnd, segmentEnd);
			if (TrackedPosition.IsAfter(segment.Start, testStart))
				return false;
		}
		return false;
	}

	public override string ToString()
	{
		return $"[{_Edits.Count} changes]";
	}

	private struct TrackedPosition
	{
		public readonly SourceCoordinates Position;

		public TrackedPosition(SourceCoordinates position)
		{
			Position = position;
		}

		public static PositionDelta Subtract(TrackedPosition left, TrackedPosition right)
		{
			if (left.Position < right.Position)
				throw new InvalidOperationException("Cannot subtract larger position from smaller position");
			return new PositionDelta(left.Position - right.Position);
		}

		public static TrackedPosition Add(TrackedPosition position, PositionDelta delta)
		{
			return new TrackedPosition(position.Position + delta.Offset);
		}

		public bool IsValid => Position.Valid;

		public static bool IsAtOrAfter(TrackedPosition left, TrackedPosition right) => left.Position >= right.Position;
		public static bool IsAtOrBefore(TrackedPosition left, TrackedPosition right) => left.Position <= right.Position;
		public static bool IsBefore(TrackedPosition left, TrackedPosition right) => left.Position < right.Position;
		public static bool IsAfter(TrackedPosition left, TrackedPosition right) => left.Position > right.Position;

		public override string ToString()
		{
			return Position.ToString();
		}

		public static readonly TrackedPosition Origin = new TrackedPosition(new SourceCoordinates(0, 0));
		/// <summary>
		/// Unmapped carries SourceCoordinates.Invalid, so IsValid separates mapped results from
		/// unmapped ones.
		/// </summary>
		public static readonly TrackedPosition Unmapped = new TrackedPosition(SourceCoordinates.Invalid);
	}

	private struct PositionDelta
	{
		public TextDelta Offset;
		public static readonly PositionDelta Zero = new PositionDelta(default(TextDelta));
		/// <summary>
		/// The Length of the initial segment: a line delta so large that the segment's End lies
		/// beyond any position the tracker handles.
		/// </summary>
		public static readonly PositionDelta Unbounded = new PositionDelta(new TextDelta() { LineDelta = 1073741822 });

		public PositionDelta(TextDelta offset)
		{
			Offset = offset;
		}

		public override string ToString()
		{
			return Offset.ToString();
		}
	}

	private struct EditCursor
	{
		public TrackedPosition Position;
		public LinkedListNode<ChangeSegment> Node;

		/// <summary>
		/// Current position just past the segment; Node must not be null.
		/// </summary>
		public TrackedPosition End => TrackedPosition.Add(Position, Node.Value.Length);

		public EditCursor Next()
		{
			if (Node == null || Node.Next == null)
				return default(EditCursor);
			// Returns a cursor with a null Node at the end of the list, which callers test for.
			return new EditCursor() { Position = TrackedPosition.Add(Position, Node.Next.Value.Shift), Node = Node.Next };
		}
	}

	private class CursorTracker
	{
		private EditCursor _Current;

		public EditCursor SeekForward(LinkedList<ChangeSegment> segments, TrackedPosition position)
		{
			// Restarts from the head when the cache is empty or is not strictly before position.
			// It then advances while the next segment's current start is strictly before position.
			// It returns a null-Node cursor when even the first segment does not start before
			// position.
			if (!_Current.Position.IsValid || _Current.Node == null || TrackedPosition.IsAtOrAfter(_Current.Position, position))
			{
				_Current.Node = segments.First;
				_Current.Position = TrackedPosition.Add(TrackedPosition.Origin, _Current.Node.Value.Shift);
			}

			while (_Current.Node.Next != null && TrackedPosition.IsBefore(TrackedPosition.Add(_Current.Position, _Current.Node.Next.Value.Shift), position))
			{
				_Current.Node = _Current.Node.Next;
				_Current.Position = TrackedPosition.Add(_Current.Position, _Current.Node.Value.Shift);
			}

			if (TrackedPosition.IsAtOrAfter(_Current.Position, position))
				return default(EditCursor);
			return _Current;
		}

		public EditCursor SeekBackward(LinkedList<ChangeSegment> segments, TrackedPosition position)
		{
			// Works like SeekForward with an inclusive test. It returns the last segment starting
			// at or before position, so a position equal to a segment start resolves to that
			// segment.
			if (!_Current.Position.IsValid || _Current.Node == null || TrackedPosition.IsAfter(_Current.Position, position))
			{
				_Current.Node = segments.First;
				_Current.Position = TrackedPosition.Add(TrackedPosition.Origin, _Current.Node.Value.Shift);
			}

			while (_Current.Node.Next != null && TrackedPosition.IsAtOrBefore(TrackedPosition.Add(_Current.Position, _Current.Node.Next.Value.Shift), position))
			{
				_Current.Node = _Current.Node.Next;
				_Current.Position = TrackedPosition.Add(_Current.Position, _Current.Node.Value.Shift);
			}

			if (TrackedPosition.IsAfter(_Current.Position, position))
				return default(EditCursor);
			return _Current;
		}

		public void Reset()
		{
			// Only the node is cleared; a null Node makes the next seek restart from the head.
			_Current.Node = null;
		}
	}

	/// <summary>
	/// Default reports positions in edited text as unmapped; Exact returns a segment boundary
	/// instead.
	/// </summary>
	public enum MappingMode
	{
		Default = 0,
		Exact = 1,
	}

	private struct ChangeSegment
	{
		/// <summary>
		/// Start is in original coordinates. Shift is the delta from the previous segment's current
		/// start, or from the origin for the first segment, to this segment's current start. Length
		/// is the same in both texts.
		/// </summary>
		public TrackedPosition Start;
		public PositionDelta Shift;
		public PositionDelta Length;
	}
}
