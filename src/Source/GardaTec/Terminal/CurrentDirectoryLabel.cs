/*
 * Draws a directory path as a row of text chunks and lets the user click an ancestor folder to
 * receive its path prefix. MeasureOverride splits the path into runs of separators and
 * non-separators, lays them out left to right and appends an optional suffix. When the row is
 * wider than a fraction of an anchor control's width, it replaces middle chunks with an ellipsis.
 * OnMouseMove tracks the clickable chunk under the pointer, OnRender underlines it, and
 * OnMouseDown raises ChunkClicked with its target. Hover and rendering both read the chunk list
 * that measuring rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Terminal
{
    public class CurrentDirectoryLabel : PortableSimpleControl
    {
        public string Directory
        {
            get { return DirectoryProperty.GetValue(this); }
            set { DirectoryProperty.SetValue(this, value); }
        }

        public string Suffix
        {
            get { return SuffixProperty.GetValue(this); }
            set { SuffixProperty.SetValue(this, value); }
        }

        /// <summary>
        /// Control whose actual width, multiplied by MaxWidthFraction, caps the label's width; with
        /// no anchor set there is no truncation. When this control is resized, Ctl_SizeChanged
        /// triggers a new measure.
        /// </summary>
        public Control MaxWidthAnchor
        {
            get { return MaxWidthAnchorProperty.GetValue(this); }
            set { MaxWidthAnchorProperty.SetValue(this, value); }
        }

        /// <summary>
        /// Share of the anchor's width the label may use: an anchor 800 wide with the default 0.5
        /// allows 400.
        /// </summary>
        public double MaxWidthFraction { get; set; } = 0.5;

        /// <summary>
        /// Chunks from the last measure, in display order; rendering and hit testing read them.
        /// </summary>
        List<Chunk> _Chunks = new List<Chunk>();

        public Brush Foreground
        {
            get { return ForegroundProperty.GetValue(this); }
            set { ForegroundProperty.SetValue(this, value); }
        }

        public class Chunk
        {
            public readonly FormattedText Text;
            /// <summary>
            /// Left offset in whole pixels; truncation reassigns it after inserting the ellipsis.
            /// </summary>
            public int X;
            public readonly int Width;
            public readonly Type ChunkType;
            /// <summary>
            /// Path prefix reported on click; null for separators, the suffix, the ellipsis and the
            /// last path component, which makes them not clickable.
            /// </summary>
            public string Target { get; internal set; }

            public Chunk(FormattedText text, int x, int width, Type type)
            {
                this.Text = text;
                this.X = x;
                this.Width = width;
                this.ChunkType = type;
            }

            public override string ToString()
            {
                return Text.Text;
            }

            /// <summary>
            /// Half-open range [X, X + Width), so a point on a shared edge belongs only to the
            /// right-hand chunk.
            /// </summary>
            public bool ContainsX(int x) => x >= X && x < X + Width;

            public enum Type
            {
                Primary,
                Separator,
                Suffix,
            }
        }

        /// <summary>
        /// Rebuilds the chunk list and returns the summed integer widths and the tallest text
        /// height. For "/usr/local" it yields a "/" separator, "usr" targeting "/usr", another "/"
        /// separator and "local", whose target "/usr/local" is cleared further down.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            _Chunks.Clear();

            string path = Directory ?? "";
            int x = 0;
            int chunkStart = 0;

            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            double maxHeight = 0;

            while (chunkStart < path.Length)
            {
                // The first character always opens a run, so scanning starts one past it; repeated
                // separators such as "//" form one separator chunk.
                int loc = chunkStart + 1;
                bool leadingOnSeparator = IsSeparator(path, chunkStart);

                while (loc < path.Length && IsSeparator(path, loc) == leadingOnSeparator)
                    loc++;

                var ft = new FormattedText(path.Substring(chunkStart, loc - chunkStart), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Foreground);
                int width = (int)Math.Ceiling(ft.Width);
                var chunkType = leadingOnSeparator ? Chunk.Type.Separator : Chunk.Type.Primary;

                // A primary chunk targets the path up to its own end, e.g. "Users" in
                // "C:\Users\me" targets "C:\Users".
                string chunkPath = null;
                if (!leadingOnSeparator)
                    chunkPath = path.Substring(0, loc);

                _Chunks.Add(new Chunk(ft, x, width, chunkType) { Target = chunkPath });

                x += width;
                chunkStart = loc;
                maxHeight = Math.Max(maxHeight, ft.Height);
            }

            if (!string.IsNullOrEmpty(Suffix))
            {
                var ft = new FormattedText(Suffix, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Foreground);
                int width = (int)Math.Ceiling(ft.Width);
                // A trailing space gets extra room of half the font size, using integer division:
                // a font size of 13 adds 6.
                if (Suffix.EndsWith(" "))
                    width += (int)FontSize / 2;
                _Chunks.Add(new Chunk(ft, x, width, Chunk.Type.Suffix));
                x += width;
                maxHeight = Math.Max(maxHeight, ft.Height);
            }

            // Clears the target of the last clickable chunk, the current directory itself, so only
            // ancestors respond to clicks.
            foreach (var ch in _Chunks.ToArray().Reverse())
            {
                if (ch.Target != null)
                {
                    ch.Target = null;
                    break;
                }
            }

            // Without an anchor the limit is zero, which skips truncation.
            double maxWidth = (MaxWidthAnchor?.ActualWidth ?? 0) * MaxWidthFraction;
            if (maxWidth > 0 && x > maxWidth)
            {
                TruncateChunks(maxWidth, ref x);
            }

            return new Size(x, maxHeight);
        }

        /// <summary>
        /// Keeps everything up to and including the first separator and everything from the last
        /// separator on, and replaces what lies between with a "..." chunk. It then widens the kept
        /// head and tail one folder at a time while the remaining width allows. Finally it
        /// recomputes every X and the total width in x. If the fixed parts plus the ellipsis
        /// already exceed maxWidth, the row is left untouched.
        /// </summary>
        private void TruncateChunks(double maxWidth, ref int x)
        {
            if (_Chunks.Count <= 2)
                return;

            // m becomes the index just after the first separator, or Count when there is none.
            var m = 0;
            while (m < _Chunks.Count && _Chunks[m].ChunkType != Chunk.Type.Separator)
                m++;

            if (m < _Chunks.Count)
                m++;

            // n becomes the index of the last separator, or -1 when there is none.
            int n = _Chunks.Count - 1;
            while (n >= 0 && _Chunks[n].ChunkType != Chunk.Type.Separator)
                n--;

            // Nothing lies between the kept head and tail (for example, the path has a single
            // separator), so there is nothing to elide.
            if (m >= n)
                return;

            double unmodifiable = 0;

            for (int i = 0; i < m; i++)
                unmodifiable += _Chunks[i].Width;

            for (int i = n; i < _Chunks.Count; i++)
                unmodifiable += _Chunks[i].Width;

            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            var ft = new FormattedText("...", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Foreground);
            int ellipsisWidth = (int)Math.Ceiling(ft.Width);
            unmodifiable += ellipsisWidth;

            if (unmodifiable > maxWidth)
                return;

            double remainingWidth = maxWidth - unmodifiable;

            while (n > m)
            {
                // The head is widened first: the backward scan runs only when the forward scan
                // can't take another folder, and the loop stops when neither can.
                if (!ScanForwardsUntilSeparator(ref m, n, ref remainingWidth) && !ScanBackwardsUntilSeparator(ref n, m, ref remainingWidth))
                    break;
            }

            // The ellipsis has no target, so it is never clickable. Both scans keep m below n, so
            // at least one chunk is always replaced.
            var ch = new Chunk(ft, 0, ellipsisWidth, Chunk.Type.Primary);
            _Chunks.RemoveRange(m, n - m);
            _Chunks.Insert(m, ch);

            x = 0;

            for (int i = 0; i < _Chunks.Count; i++)
            {
                _Chunks[i].X = x;
                x += _Chunks[i].Width;
            }
        }

        /// <summary>
        /// Moves the tail start m back to an earlier separator when the chunks summed from m - 1
        /// down to that separator fit in width, and subtracts that sum from width. It never reaches
        /// index start, and it returns false without changing anything when no separator fits.
        /// </summary>
        private bool ScanBackwardsUntilSeparator(ref int m, int start, ref double width)
        {
            double currentWidth = 0;

            for (int i = m - 1; i > start; i--)
            {
                currentWidth += _Chunks[i].Width;
                if (_Chunks[i].ChunkType == Chunk.Type.Separator && currentWidth < width)
                {
                    width -= currentWidth;
                    m = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves start forward to just before a later separator when the chunks summed from start +
        /// 1 up to that separator fit in width, and subtracts that sum from width. Returns false
        /// without changing anything when none fits before end.
        /// </summary>
        private bool ScanForwardsUntilSeparator(ref int start, int end, ref double width)
        {
            double currentWidth = 0;

            for (int i = start + 1; i < end; i++)
            {
                if (_Chunks[i].ChunkType == Chunk.Type.Separator)
                {
                    // A separator directly after start closes no folder, so its width is only
                    // added to the running sum.
                    if (i != start + 1)
                    {
                        if (currentWidth < width)
                        {
                            width -= currentWidth;
                            start = i - 1;
                            return true;
                        }
                    }
                }

                currentWidth += _Chunks[i].Width;
            }

            return false;
        }

        private static bool IsSeparator(string path, int loc) => path[loc] == '/' || path[loc] == '\\';
        public static readonly TypedDependencyProperty<string> DirectoryProperty = PropertyRegistrar<string>.Register2<CurrentDirectoryLabel>(nameof(Directory), null, RenderOptions2.Subpixel | RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<string> SuffixProperty = PropertyRegistrar<string>.Register2<CurrentDirectoryLabel>(nameof(Suffix), null, RenderOptions2.Subpixel | RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<Control> MaxWidthAnchorProperty = PropertyRegistrar<Control>.Register2<CurrentDirectoryLabel>(nameof(MaxWidthAnchor), null, RenderOptions2.Subpixel);
        public static readonly TypedDependencyProperty<Brush> ForegroundProperty = PropertyRegistrar<Brush>.Register2<CurrentDirectoryLabel>(nameof(Foreground), null, RenderOptions2.None);

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(new Point(0, 0), Bounds.Size));
            foreach (var ch in _Chunks)
            {
                if (ch == _MatchingChunk)
                {
                    // Truncating the height and adding 0.5 centres the 1-pixel line on a pixel
                    // row: a height of 17.3 gives y = 17.5.
                    double y = (int)Bounds.Height + 0.5;
                    drawingContext.DrawLine(new Pen(Foreground, 1), new Point(ch.X, y), new Point(ch.X + ch.Width, y));
                }
                drawingContext.DrawText(ch.Text, new Point(ch.X, 0));
            }
        }

        public event EventCallback<CurrentDirectoryLabel, ChunkClickedArgs> ChunkClicked;

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // _MatchingChunk only ever holds a chunk that has a target, so handlers receive a
            // non-null path.
            if(_MatchingChunk != null)
                ChunkClicked?.Invoke(this, new ChunkClickedArgs(_MatchingChunk.Target));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return base.ArrangeOverride(arrangeBounds);
        }

        protected override void OnPropertyChanged(DependencyChangedArgs e)
        {
            base.OnPropertyChanged(e);
            // Moves the SizeChanged subscription from the old anchor to the new one, so resizes
            // re-measure the label only for the current anchor.
            if (e.IsProperty(MaxWidthAnchorProperty))
            {
                if (e.OldValue is Control oldCtl)
                    oldCtl.SizeChanged -= Ctl_SizeChanged;
                if (e.NewValue is Control newCtl)
                    newCtl.SizeChanged += Ctl_SizeChanged;
            }
        }

        private void Ctl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            InvalidateMeasure();
        }

        Chunk _MatchingChunk;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int x = (int)e.GetPosition(this).X;

            if (_Chunks != null)
            {
                // Only the X coordinate is tested and the first chunk containing it wins; a chunk
                // without a target counts as no match.
                var newMatchingChunk = _Chunks.FirstOrDefault(c => c.ContainsX(x));
                if (newMatchingChunk?.Target == null)
                    newMatchingChunk = null;

                // Repainting and the cursor change happen only when the hovered chunk changes, not
                // on every move.
                if (_MatchingChunk != newMatchingChunk)
                {
                    _MatchingChunk = newMatchingChunk;
                    InvalidateVisual();
                    Cursor = _MatchingChunk != null ? Cursors.Hand : null;
                }
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_MatchingChunk != null)
            {
                _MatchingChunk = null;
                InvalidateVisual();
                Cursor = _MatchingChunk != null ? Cursors.Hand : null;
            }
        }
    }
}
