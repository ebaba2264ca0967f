/*
 * Groups integers into half-open ranges whose End is one past the last member. ToRanges turns an
 * ascending sequence into such ranges. An instance keeps a sorted linked list of ranges, and Add
 * merges ranges as they touch or overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;

// Helper class for storing contiguous ranges of ints
public class IntRangeSet
{
    /// <summary>
    /// Example: 1,2,3,7 yields 1..4 and 7..8. A value lower than the next expected one, such as a
    /// repeat, ends the enumeration at once without returning the range in progress. A range is
    /// only returned when its start is zero or more.
    /// </summary>
    public static IEnumerable<IntRange> ToRanges(IEnumerable<int> values)
    {
        int iS = -2; //  get start of first contiguous range
        int prev = -2;
        foreach (var i in values)
        {
            if (i == prev)
            {
                prev = i + 1;
                continue;
            }
            if (i < prev)
                yield break;

            if (iS >= 0) // get start of next contiguous range
                yield return new IntRange(iS, prev);

            iS = i;
            prev = i + 1;
        }

        // return the last contiguous range
        if (iS >= 0)
            yield return new IntRange(iS, prev);
    }

    private readonly LinkedList<IntRange> ranges = new LinkedList<IntRange>();

    public IntRangeSet()
    { }

    /// <summary>
    /// Keeps the list sorted and without overlaps, and ranges that merely touch count as
    /// overlapping. Example: with 0..5 and 10..15 stored, Add(5, 10) turns the first node into
    /// 0..10, then folds in 10..15 to make 0..15.
    /// </summary>
    public void Add(int iS, int iE)
    {
        IntRange newRange = new IntRange(iS, iE);

        for (LinkedListNode<IntRange> node = ranges.First; node != null; node = node.Next)
        {
            if (iE < node.Value.Start) // new range lies wholly before this one
            {
                ranges.AddBefore(node, newRange);
                return;
            }
            if (iS <= node.Value.End)
            {
                node.Value = node.Value.Merge(newRange);
                while (node.Next != null && node.Value.Overlaps(node.Next.Value)) 
                {
                    node.Value = node.Value.Merge(node.Next.Value);
                    ranges.Remove(node.Next);
                }
                return;
            }
        }
        ranges.AddLast(new IntRange(iS, iE));
    }

    public struct IntRange 
    {
        public int Start;
        public int End;

        public IntRange(int iS, int iE)
        {
            Start = iS;
            End = iE;
        }

        public int Length { get => End - Start; }
        public override string ToString()
        {
            return string.Format("{0}..{1}", Start, End);
        }

        // returns true if this range overlaps with other
        public bool Overlaps(IntRange other)
        {
            if (End < other.Start) return false;
            if (Start > other.End) return false;
            return true;
        }

        // merges self with other
        public IntRange Merge(IntRange other)
        {
            return new IntRange(Math.Min(Start, other.Start), Math.Max(End, other.End));
        }
    }

    public int LeadingRangeLength
    {
        get
        {
            // When the set is empty, the null-conditional yields null, which is not 0, so the
            // result is 0.
            if (ranges.First?.Value.Start != 0)
                return 0;
            else
                return ranges.First.Value.Length;
        }
    }

    public override string ToString()
    {   return string.Format("({0} ranges)", ranges.Count);
    }
}
