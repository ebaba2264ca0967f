/*
 * A range between two SourceCoordinates. Nothing enforces Start <= End, and Normalized swaps the
 * endpoints when they are reversed. GetRelation classifies another range as a Count8 value, which
 * ContainsRange and SpanRelationExtensions interpret. Everything runs from (0, 0) to the MaxValue
 * sentinel.
 */
using System;
using ZalmeZa.Editor.Coordinates;

public struct TextRange2
{
	public readonly SourceCoordinates Start;
	public readonly SourceCoordinates End;
	public bool IsSingleLine
	{
		get
		{
			return Start.Line == End.Line;
		}
	}
	public TextRange2(SourceCoordinates s, SourceCoordinates e)
	{
		this.Start = s;
		this.End = e;
	}
	public static TextRange2 FromPosition(SourceCoordinates s) => Empty(s);

	public static TextRange2 Empty(SourceCoordinates s)
	{
		return new TextRange2(s, s);
	}
	public static TextRange2 FromLine(int lineNum, int charStart, int charEnd)
	{
		return new TextRange2(new SourceCoordinates(lineNum, charStart), new SourceCoordinates(lineNum, charEnd));
	}
	public static TextRange2 OnLine(int lineNum, int charStart, int charEnd)
	{
		return FromLine(lineNum, charStart, charEnd);
	}
	public bool IsValid
	{
		get
		{
			if (Start.Valid && End.Valid)
				return true;
			return false;
		}
	}
	public bool IsEmpty
	{
		get
		{
			return Start == End;
		}
	}
	public override string ToString()
	{
		return string.Format("{0} - {1}", Start, End);
	}

	public string OneBasedText { get { return Start.OneBasedText + " - " + End.OneBasedText; } }

	/// <summary>
	/// Half-open: End itself is excluded, so an empty range contains no position.
	/// </summary>
	public bool ContainsPosition(SourceCoordinates p)
	{
		return p >= this.Start && p < this.End;
	}
	public static bool operator ==(TextRange2 p1, TextRange2 p2)
	{
		return p1.Start == p2.Start && p1.End == p2.End;
	}
	public static bool operator !=(TextRange2 p1, TextRange2 p2)
	{
		return p1.Start != p2.Start || p1.End != p2.End;
	}
	public static TextRange2 Everything
	{
		get
		{
			return new TextRange2(new SourceCoordinates(0, 0), new SourceCoordinates(Int32.MaxValue, Int32.MaxValue));
		}
	}

	/// <summary>
	/// Worked cases with this range as (0, 0)-(0, 5): sp (0, 5)-(0, 9) gives Three; sp (0, 1)-(0,
	/// 3) gives Six; an identical sp gives Two. For (0, 2)-(0, 7) against sp (0, 0)-(0, 5), the
	/// result is Eight.
	/// </summary>
	public Count8 GetRelation(TextRange2 sp)
	{
		int lowComparison = Start.CompareTo(sp.Start);
		int highComparison = End.CompareTo(sp.End);
		if (lowComparison < 0)
		{//- low<sp.Low
			if (highComparison >= 0)   //high>=sp.High - sp is fully covered
				return Count8.Six;
			int endVsStart = End.CompareTo(sp.Start);
			if (endVsStart == 0)  //high==sp.Low
				return Count8.Three;
			if (endVsStart < 0)  //high<sp.Low
				return Count8.Four;
			return Count8.Eight;  //sp.Low<high<sp.High
		}
		if (lowComparison == 0)
		{    //- low==sp.Low
			if (highComparison == 0)  //high==sh.high
				return Count8.Two;
			if (highComparison < 0)   //high<sp.High
				return Count8.Five;
			return Count8.Six; //high>sp.High
		}
		//- low>sp.Low

		if (highComparison <= 0)  //high<=sp.High
			return Count8.Five;
		// At this point Start > sp.Start and End > sp.End, so only where Start lies against sp.End
		// separates touching, disjoint and partial overlap.
		int startVsEnd = Start.CompareTo(sp.End);
		if (startVsEnd == 0) //low==sp.High
			return Count8.None;
		if (startVsEnd > 0)    //low>sp.High
			return Count8.One;
		return Count8.Eight;  //sp.Low<low<sp.High
	}
	public bool ContainsRange(TextRange2 sp)
	{
		return GetRelation(sp) == Count8.Six;
	}
	public TextRange2 Normalized()
	{
		if (End < Start) return new TextRange2(End, Start);
		return this;
	}
	public TextDelta GetDelta()
	{
		return End - Start;
	}
	public TextRange2 MoveTo(SourceCoordinates newStart)
	{
		// Keeps the delta, so a multi-line range keeps its absolute end column: (1, 4)-(3, 2)
		// moved to (5, 0) becomes (5, 0)-(7, 2).
		return new TextRange2(newStart, newStart + GetDelta());
	}
	public static readonly TextRange2 Invalid = new TextRange2(SourceCoordinates.Invalid, SourceCoordinates.Invalid);
}
