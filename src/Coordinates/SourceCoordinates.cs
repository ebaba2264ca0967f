/*
 * A zero-based line and character position in a text document. Positions are ordered by line first
 * and then by character, with Int32.MaxValue as an end-of-line or maximum sentinel and (-1, -1) as
 * the invalid value. Subtracting two positions gives a TextDelta, and adding a TextDelta to a
 * position reverses that subtraction, which lets ranges and edit mappings shift positions. Helpers
 * build TextRange2 values from a position and classify a position against a span.
 */
using System;
using System.Collections.Generic;

namespace ZalmeZa.Editor.Coordinates
{
    [System.Serializable]
    public struct SourceCoordinates
    {
        /// <summary>
        /// Delegates to CompareTo, so sorted collections use the same line-then-character order as
        /// the operators.
        /// </summary>
        public static readonly IComparer<SourceCoordinates> Comparer = new SourceCoordinatesComparer();

        public int Line; //zero-based, kept as such internally
        public int CharOffset;    //zero-based, kept as such internally

        #region constructor etc.
        public SourceCoordinates(int line, int charOffset)
        {
            this.Line = line;
            this.CharOffset = charOffset;
        }

        /// <summary>
        /// Valid treats only this exact -1 pair, or any -1 component, as invalid.
        /// </summary>
        public readonly static SourceCoordinates Invalid = new SourceCoordinates(-1, -1);

        public string OneBasedText //one-based, shown to outside world
        {
            get
            {
                // MaxValue is printed as "<max>" instead of adding one, which would overflow; for
                // example, (0, 4) prints as "(1, 5)".
                string sLine = this.Line == Int32.MaxValue ? "<max>" : (this.Line + 1).ToString();
                string sChar = this.CharOffset == Int32.MaxValue ? "<max>" : (this.CharOffset + 1).ToString();
                return "(" + sLine + ", " + sChar + ")";
            }
        }
        #endregion

        #region operators
        public static bool operator ==(SourceCoordinates p1, SourceCoordinates p2)
        {
            return p1.CharOffset == p2.CharOffset && p1.Line == p2.Line;
        }
        public static bool operator !=(SourceCoordinates p1, SourceCoordinates p2)
        {
            return p1.CharOffset != p2.CharOffset || p1.Line != p2.Line;
        }
        /// <summary>
        /// The line decides first and the character only breaks ties, so (2, 0) compared with (1,
        /// 99) returns 1.
        /// </summary>
        public int CompareTo(SourceCoordinates p2)
        {
            if (this.Line > p2.Line)
                return 1;
            if (this.Line < p2.Line)
                return -1;

            if (this.CharOffset > p2.CharOffset)
                return 1;
            if (this.CharOffset < p2.CharOffset)
                return -1;

            return 0;
        }
        public static bool operator <(SourceCoordinates p1, SourceCoordinates p2)
        {
            if (p1.Line < p2.Line)
                return true;
            if (p1.Line > p2.Line)
                return false;
            if (p1.CharOffset < p2.CharOffset)
                return true;
            return false;
        }
        public static bool operator >(SourceCoordinates p1, SourceCoordinates p2)
        {
            if (p1.Line > p2.Line)
                return true;
            if (p1.Line < p2.Line)
                return false;
            if (p1.CharOffset > p2.CharOffset)
                return true;
            return false;
        }
        /// <summary>
        /// Defined as the negation of &lt;, which is consistent because the line-then-character
        /// order is total.
        /// </summary>
        public static bool operator >=(SourceCoordinates p1, SourceCoordinates p2)
        {
            return !(p1 < p2);
        }
        public static bool operator <=(SourceCoordinates p1, SourceCoordinates p2)
        {
            return !(p1 > p2);
        }
        public override int GetHashCode()
        {
            // Equal positions get equal hashes, but distinct positions can collide, for example
            // (1, 0) and (0, 65536).
            return (this.Line << 16) ^ this.CharOffset;
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is SourceCoordinates))
                return false;
            return this == (SourceCoordinates)obj;
        }
        #endregion

        #region arithmetics
        /// <summary>
        /// On the same line the result is a relative character difference: (5, 10) - (5, 4) gives
        /// (0, 6). Across lines CharDelta is p1's absolute column: (7, 3) - (5, 10) gives (2, 3).
        /// </summary>
        public static TextDelta operator -(SourceCoordinates p1, SourceCoordinates p2)
        {
            if (p1.Line == p2.Line)
                return new TextDelta() { LineDelta = 0, CharDelta = p1.CharOffset - p2.CharOffset };
            else
                return new TextDelta() { LineDelta = p1.Line - p2.Line, CharDelta = p1.CharOffset };
        }
        /// <summary>
        /// This is the inverse of subtraction, so p2 + (p1 - p2) == p1. For example, (5, 10) + (2,
        /// 3) gives (7, 3) because a multi-line delta sets the column outright.
        /// </summary>
        public static SourceCoordinates operator +(SourceCoordinates p1, TextDelta d)
        {
            if (d.LineDelta == 0)
                return new SourceCoordinates() { Line = p1.Line, CharOffset = p1.CharOffset + d.CharDelta };
            else
                return new SourceCoordinates() { Line = p1.Line + d.LineDelta, CharOffset = d.CharDelta };
        }
        #endregion

        #region formatting
        public override string ToString()
        {
            if (!this.Valid)
                return "(invalid)";
            return this.OneBasedText;
        }
        /// <summary>
        /// Prints the raw zero-based values, unlike ToString, which prints one-based values.
        /// </summary>
        public string ShortForm
        {
            get { return string.Format("({0}, {1})", Line, CharOffset); }
        }

        #endregion

        #region auxillary
        public bool Valid
        {
            // Only -1 marks invalid; other negative values still count as valid.
            get { return this.Line != -1 && this.CharOffset != -1; }
        }
        public bool IsEndOfLine
        {
            get { return this.CharOffset == Int32.MaxValue; }
        }
        /// <summary>
        /// Stays on the same line with no wrapping; the result can be negative or past the line
        /// end.
        /// </summary>
        public SourceCoordinates AddChars(int chars)
        {
            return new SourceCoordinates(this.Line, this.CharOffset + chars);
        }
        public TextRange2 ToEmptyRange()
        {
            return new TextRange2(this, this);
        }
        public TextRange2 ToRange(int length)
        {
            // Builds a single-line range from this position to the position length characters
            // further on.
            return new TextRange2(this, this.WithCharOffset(this.CharOffset + length));
        }
        public SourceCoordinates WithCharOffset(int newCharOffset)
        {
            return new SourceCoordinates(this.Line, newCharOffset);
        }
        public SourceCoordinates WithCharDelta(int charDelta)
        {
            return new SourceCoordinates(this.Line, this.CharOffset + charDelta);
        }
        /// <summary>
        /// Each value describes where the span lies relative to this position.
        /// </summary>
        public enum SpanComparisonResult
        {
            SpanPreceeds,
            SpanStartsAt,     //line==span.Start && charOffset==span.Start
            SpanContains,   //spanStart<line/char<spanEnd
            SpanPointsAt,  //line==span.Start && charOffset==span.Start && line==span.End && charOffset==span.End
            SpanEndsAt,     //line==span.End && charOffset==span.End
            SpanFollows,
        }
        /// <summary>
        /// The end checks run before the start checks, so an empty span at this position yields
        /// SpanPointsAt rather than SpanStartsAt. For the span (1, 0)-(1, 5), the position (1, 5)
        /// gives SpanEndsAt, (1, 0) gives SpanStartsAt, and (1, 2) gives SpanContains.
        /// </summary>
        public SpanComparisonResult CompareWithTextSpan(SourceCoordinates start, SourceCoordinates end)
        {
            //assumes Start <= End

            if (end < this)
                return SpanComparisonResult.SpanPreceeds;
            if (end == this)
            {  //* this includes the case when Start==End=1:charOffset
                if (start == end)
                    return SpanComparisonResult.SpanPointsAt;
                else
                    return SpanComparisonResult.SpanEndsAt;
            }
            if (start > this)
                return SpanComparisonResult.SpanFollows;
            if (start == this)
                return SpanComparisonResult.SpanStartsAt;

            return SpanComparisonResult.SpanContains;
        }
        public SpanComparisonResult CompareWithTextSpan(TextRange2 sel)
        {
            return this.CompareWithTextSpan(sel.Start, sel.End);
        }

        #endregion


    }
}
