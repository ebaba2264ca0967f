/*
 * Stores a map from integer keys to values as a linked list of runs, each a start, a length and
 * one shared value, so a stretch of equal values takes a single node. The edits assume the list is
 * in ascending key order with runs that do not overlap. SetRanges rebuilds it wholesale, SetValue
 * edits one key, and ReplaceSegment swaps a key range for an array. New runs go in through
 * InsertRangeBefore and InsertRangeAfter, which join touching neighbours of equal value via
 * TryMerge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <typeparam name="T">The type of object in the map.</typeparam>
public class RangeSet<T>
{
    /// <summary>
    /// ReplaceSegment drops array entries equal to this value instead of storing them, leaving gaps
    /// in the map.
    /// </summary>
    private T _defaultValue;
    private readonly LinkedList<RangeNode> _spans = new LinkedList<RangeNode>();
    private IEqualityComparer<T> _valueComparer = EqualityComparer<T>.Default;

    /// <summary>
    /// Replaces all runs with those Spanify builds, kept in the order the items arrive.
    /// </summary>
    public void SetRanges(IEnumerable<KeyValuePair<int,T>> items)
    {
        _spans.Clear();
        foreach (var span in Spanify(items)) _spans.AddLast(new RangeNode { Range = span });
    }

    /// <summary>
    /// Groups entries into runs lazily: an entry extends the open run only when its key is exactly
    /// one past the run's end and its value is equal; otherwise the open run is emitted and a new
    /// one starts. Example: keys 3, 4 and 6, all with value A, give (3,2,A) and (6,1,A). Empty
    /// input yields nothing.
    /// </summary>
    private IEnumerable<Range2> Spanify(IEnumerable<KeyValuePair<int, T>> items)
    {
        int start = -1;
        int length = 0;
        T value = default(T);
        foreach (var item in items)
        {
            if (length == 0)
            {
                start = item.Key;
                length = 1;
                value = item.Value;
            }
            else if (item.Key == start + length && _valueComparer.Equals(item.Value, value))
            {
                length++;
            }
            else
            {
                yield return new Range2(start, length, value);
                start = item.Key;
                length = 1;
                value = item.Value;
            }
        }
        if (length > 0) yield return new Range2(start, length, value);
    }

    public struct Range2
    {
        public int Start;
        public int Length;
        public T Value;
        /// <summary>
        /// Exclusive end: (4,3) covers keys 4, 5 and 6 and ends at 7.
        /// </summary>
        public int End { get { return Start + Length; } }
        public Range2(int start, int length, T v)
        {
            this.Start = start;
            this.Length = length;
            this.Value = v;
        }
    }

    /// <summary>
    /// Range2 is a struct, so wrapping it in this class lets code assign n.Value.Range and its
    /// fields in place rather than change a copy.
    /// </summary>
    private class RangeNode
    {
        public Range2 Range;
    }

    /// <summary>
    /// Splits the run holding k around it, inserts a one-key run before the first run starting
    /// after k, or appends when k lies past every run. Negative keys are ignored.
    /// </summary>
    public void SetValue(int k, T v)
    {
        if (k < 0) return;
        var n = _spans.First;
        while (n != null)
        {
            var span = n.Value.Range;
            if (k >= span.Start && k < span.Start + span.Length) // If k is within the span...
            {
                if (_valueComparer.Equals(v, span.Value)) // If the value is unchanged...
                    return; // ...do nothing.
                if (k == span.Start && span.Length == 1)
                {
                    n.Value.Range.Value = v;
                }
                else if (k == span.Start)
                {   // The span is of length > 1; k is at the start of the span.
                    // The run now starts one key later, and InsertRangeBefore places k ahead of
                    // it, merging with the previous run if that one touches and matches.
                    n.Value.Range = new Range2(span.Start + 1, span.Length - 1, span.Value);
                    InsertRangeBefore(n, new Range2(span.Start, 1, v));
                }
                else if (k == span.Start + span.Length - 1)
                {   // The span is of length > 1; k is at the end of the span.
                    n.Value.Range = new Range2(span.Start, span.Length - 1, span.Value);
                    InsertRangeAfter(n, new Range2(k, 1, v));
                }
                else // k is at the middle of the span; neither at the start or the end.
                {
                    // Example: run (10,5,A) and k=12 with value B give suffixLength 2 and
                    // curLength 2, leaving (10,2,A), (12,1,B), (13,2,A).
                    var suffixLength = k - span.Start;
                    var curLength = span.Length - suffixLength - 1;
                    n.Value.Range = new Range2(k, 1, v);
                    InsertRangeBefore(n, new Range2(span.Start, suffixLength, span.Value));
                    InsertRangeAfter(n, new Range2(k + 1, curLength, span.Value));
                }
                return;
            }
            else if (k < span.Start)
            {
                InsertRangeBefore(n, new Range2(k, 1, v));
                return;
            }
            n = n.Next;
        }
        // k is past every run, or the list is empty: append at the tail.
        InsertRangeAfter(null, new Range2(k, 1, v));
    }

    /// <summary>
    /// Clears keys start through start+length-1, then writes v from start onward, skipping entries
    /// equal to _defaultValue.
    /// </summary>
    public void ReplaceSegment(int start, int length, T[] v)
    {
        var startOffset = start;
        // curNode is the first run wholly after the cleared range, or null when none remains.
        var curNode = InsertEnd(start, length);
        var spans = Spanify(v
            .Select((x, i) => new { Value = x, Index = i })
            .Where(x => !_valueComparer.Equals(x.Value, _defaultValue))
            .Select(x => new KeyValuePair<int, T>(startOffset + x.Index, x.Value)));
        if (curNode == null)
        {
            foreach (var span in spans) InsertRangeAfter(null, span);
        }
        else
        {
            // Later runs move by the change in size so they stay after the new data. Example:
            // start 5, length 2, v.Length 4: a run that began at 7 now begins at 9.
            var offset = (v.Length - length);
            if (offset != 0)
            {
                var shiftNode = curNode;
                while (shiftNode != null)
                {
                    shiftNode.Value.Range.Start += offset;
                    shiftNode = shiftNode.Next;
                }
            }
            LinkedListNode<RangeNode> last = null;
            foreach (var span in spans)
            {
                // Only the first new run goes through InsertRangeBefore, which can merge it with
                // its neighbours; the rest are chained after it in order.
                if (last == null)
                {
                    last = InsertRangeBefore(curNode, span);
                }
                else
                {
                    last = _spans.AddAfter(last, new RangeNode { Range = span });
                }
            }
        }
    }

    /// <summary>
    /// Clears keys start through end-1 by removing, trimming or splitting runs, and returns the
    /// first run lying wholly after that range, or null.
    /// </summary>
    private LinkedListNode<RangeNode> InsertEnd(int start, int length)
    {
        int end = start + length;
        var cur = _spans.First;
        while (cur != null)
        {
            var span = cur.Value.Range;
            var spanStart = span.Start;
            var spanEnd = span.Start + span.Length;
            if (end <= spanStart) return cur;
            else if (start >= spanEnd) cur = cur.Next;
            else if (start > spanStart && end < spanEnd)
            {
                _spans.AddAfter(cur, new RangeNode { Range = new Range2(end, spanEnd - end, span.Value) });
                cur.Value.Range = new Range2(spanStart, start - spanStart, span.Value);
                return cur.Next;
            }
            else if (start <= spanStart && end >= spanEnd) // Span contained in cur: remove.
            {
                var next = cur.Next;
                _spans.Remove(cur);
                cur = next;
            }
            else if (start > spanStart) // Span covers the tail of cur: trim the tail.
            {
                cur.Value.Range = new Range2(spanStart, start - spanStart, span.Value);
                cur = cur.Next;
            }
            else // Span covers the head of cur: trim the head.
            {
                cur.Value.Range = new Range2(end, spanEnd - end, span.Value);
                return cur;
            }
        }
        return null;
    }

    /// <summary>
    /// node must not be null. Joins span onto node when span ends where node starts, then tries to
    /// fold the previous run in too, collapsing three runs into one; failing that, tries the
    /// previous run alone; otherwise adds a node. Returns the node now holding span.
    /// </summary>
    private LinkedListNode<RangeNode> InsertRangeBefore(LinkedListNode<RangeNode> node, Range2 span)
    {
        Range2 merged;
        if (TryMerge(span, node.Value.Range, out merged))
        {
            if (node.Previous != null)
            {
                Range2 prevMerged;
                if (TryMerge(node.Previous.Value.Range, merged, out prevMerged))
                {
                    node.Value.Range = prevMerged;
                    _spans.Remove(node.Previous);
                }
                else
                {
                    node.Value.Range = merged;
                }
            }
            else
            {
                node.Value.Range = merged;
            }
            return node;
        }
        // No merge with the input span; maybe merge with the previous one.
        if (node.Previous != null)
        {
            Range2 prevMerged;
            if (TryMerge(node.Previous.Value.Range, span, out prevMerged))
            {
                node.Previous.Value.Range = prevMerged;
                return node.Previous;
            }
        }
        return _spans.AddBefore(node, new RangeNode { Range = span });
    }

    /// <summary>
    /// Mirrors InsertRangeBefore; a null node means append after the last run, or start the list
    /// when it is empty.
    /// </summary>
    private void InsertRangeAfter(LinkedListNode<RangeNode> node, Range2 span)
    {
        if (node == null)
        {
            if (_spans.Count == 0)
            {
                _spans.AddLast(new RangeNode { Range = span });
                return;
            }
            node = _spans.Last;
        }

        Range2 merged;
        if (TryMerge(node.Value.Range, span, out merged))
        {
            if (node.Next != null)
            {
                Range2 nextMerged;
                if (TryMerge(merged, node.Next.Value.Range, out nextMerged))
                {
                    node.Value.Range = nextMerged;
                    _spans.Remove(node.Next);
                }
                else
                {
                    node.Value.Range = merged;
                }
            }
            else
            {
                node.Value.Range = merged;
            }
            return;
        }

        if (node.Next != null)
        {
            Range2 nextMerged;
            if (TryMerge(span, node.Next.Value.Range, out nextMerged))
            {
                node.Next.Value.Range = nextMerged;
                return;
            }
        }
        _spans.AddAfter(node, new RangeNode { Range = span });
    }

    /// <summary>
    /// Joins only runs that touch exactly, first ending where second starts, with equal values;
    /// (3,2,A) and (5,4,A) give (3,6,A).
    /// </summary>
    private bool TryMerge(Range2 first, Range2 second, out Range2 merged)
    {
        if (first.End == second.Start && _valueComparer.Equals(first.Value, second.Value))
        {
            merged = new Range2(first.Start, first.Length + second.Length, first.Value);
            return true;
        }
        merged = default(Range2);
        return false;
    }

    public IEnumerable<Range2> GetRanges()
    {
        // Evaluated lazily over the live list, in list order.
        return _spans.Select(x => x.Range);
    }

    public override string ToString()
    {
        return String.Format("({0} ranges)", _spans.Count);
    }
}
