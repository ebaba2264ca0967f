/*
 * Turns typed highlight ranges into coloured marks on a scroll bar track. CreateMarkers wraps the
 * range storage in a ScrollMarkerProvider, using either an enum-to-brush mapper or a supplied
 * style provider. GetScrollBars rebuilds the marks only when the track height, text length or
 * storage generation changes, scaling each range onto the track and merging ranges that fall close
 * together. ToTrackPosition uses the values stored by the last GetScrollBars call.
 */
using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AdvancedEditor;

public static class ScrollMarkers
{
    public static IPager CreateMarkers<T>(LogicalOverlayAdapter<T> highlightStorage, ColorManager theme) where T : struct, Enum
    {
        // Only this overload checks for null storage; the other passes it straight through.
        if (highlightStorage == null)
            return null;
        return new ScrollMarkerProvider<T>(highlightStorage, new EnumMarkerMapper<T>(theme.GetTyped<T>()));
    }

    public static IPager CreateMarkers<T>(LogicalOverlayAdapter<T> highlightStorage, IComparer2<T> styleProvider) where T : struct, Enum
    {
        return new ScrollMarkerProvider<T>(highlightStorage, styleProvider);
    }

    public class EnumMarkerMapper<T> : IComparer2<T> where T : Enum
    {
        private readonly IEnumBrushMap<T> _provider;

        public EnumMarkerMapper(IEnumBrushMap<T> provider)
        {
            _provider = provider;
        }

        public OverlayStyle Evaluate(T blockType)
        {
            return new OverlayStyle(_provider.GetBrush(blockType), false);
        }

        /// <summary>
        /// Keeps the kind with the larger underlying integer; on a tie the newer one wins.
        /// </summary>
        public T Combine(T previous, T next)
        {
            if (Convert.ToInt32(previous) <= Convert.ToInt32(next))
                return next;
            return previous;
        }
    }

    private class ScrollMarkerProvider<T> : IPager where T : struct, Enum
    {
        private LogicalOverlayAdapter<T> _highlightStorage;
        private readonly IComparer2<T> _styleProvider;
        private OverlayBlock[] _marks;
        private int _maxMarkY = -1;
        private int _maxTextLength = -1;
        private int _dataGeneration = -1;
        private T _currentKind;

        /// <summary>
        /// Reports the storage generation, not a count of marks.
        /// </summary>
        public int Count => _highlightStorage.Generation;

        private EqualityComparer<T> _kindComparer = EqualityComparer<T>.Default;

        public ScrollMarkerProvider(LogicalOverlayAdapter<T> highlightStorage, IComparer2<T> styleProvider)
        {
            _highlightStorage = highlightStorage;
            _styleProvider = styleProvider;
            _marks           = null;
            _maxMarkY    = -1;
            _maxTextLength = -1;
            _dataGeneration = -1;
        }

        public OverlayBlock[] GetScrollBars(int maxMarkY, int maxTextMarkLength, ScrollBarTheme theme)
        {
            // The theme is not part of the cache key, so a call that differs only in theme returns
            // the cached marks.
            if (_marks != null && _maxMarkY == maxMarkY && _maxTextLength == maxTextMarkLength && _dataGeneration == _highlightStorage.Generation)
                return _marks;

            _maxMarkY    = maxMarkY;
            _maxTextLength = maxTextMarkLength;
            _dataGeneration = _highlightStorage.Generation;
            _marks           = CreateMarks(theme);
            return _marks;
        }

        public int ToTrackPosition(int offset)
        {
            // Offsets outside 0 to the text length, and a zero or not-yet-set length, map to 0.
            if (offset < 0 || offset > _maxTextLength || _maxTextLength == 0)
                return 0;

            // The long product avoids int overflow. Offset 500 on a text length of 1000 with a
            // 200-pixel track gives 100.
            return (int)((long)offset * _maxMarkY / _maxTextLength);
        }

        private OverlayBlock[] CreateMarks(ScrollBarTheme theme)
        {
            IEnumerable<EnumRange<T>> blocks = _highlightStorage.GetHighlightBlocks();

            List<OverlayBlock> marks = new List<OverlayBlock>();
            // Starts empty; a current block of zero length means no mark is open yet.
            OverlayBlock currentBlock;
            currentBlock = new OverlayBlock();

            foreach (var sourceBlock in blocks)
            {
                int start = ToTrackPosition(sourceBlock.Start);
                int end = ToTrackPosition(sourceBlock.End);
                int thisLength = end - start;

                // A new mark opens when none is open, or when the range starts at least the
                // minimum length plus the spacing past the open mark's end. Each new mark is at
                // least the minimum length long.
                if (currentBlock.Length == 0 || start >= currentBlock.End + theme.MinimumHighlightBlockLength + theme.MinimumHighlightBlockSpacing)
                {
                    if (currentBlock.Length > 0)
                        marks.Add(currentBlock);

                    _currentKind = sourceBlock.Kind;
                    currentBlock = new OverlayBlock(_styleProvider.Evaluate(sourceBlock.Kind), start, Math.Max(theme.MinimumHighlightBlockLength, thisLength));
                }
                else
                {
                    // Otherwise the range is merged: the end grows to cover it while keeping the
                    // mark at least the minimum length.
                    int nextEnd = Math.Max(Math.Max(currentBlock.End, end), currentBlock.Start + theme.MinimumHighlightBlockLength);
                    // A different kind splits the mark only when the merged span can hold two
                    // minimum-length pieces; the cut point is clamped so both keep that length.
                    // With minimum 3 and spacing 2, a mark at 10 of length 3 and another kind
                    // spanning 14 to 20 (14 is below 13 + 3 + 2) give a mark 10–14 and a new
                    // current mark 14–20.
                    if (!_kindComparer.Equals(sourceBlock.Kind, _currentKind) && nextEnd - currentBlock.Start >= 2 * theme.MinimumHighlightBlockLength)
                    {
                        int nextStart = Math.Max(start, currentBlock.Start + theme.MinimumHighlightBlockLength);
                        nextStart = Math.Min(nextStart, nextEnd - theme.MinimumHighlightBlockLength);

                        marks.Add(new OverlayBlock(currentBlock.Style, currentBlock.Start, nextStart - currentBlock.Start));

                        currentBlock = new OverlayBlock(_styleProvider.Evaluate(sourceBlock.Kind), nextStart, nextEnd - nextStart);
                        _currentKind = sourceBlock.Kind;
                    }
                    else
                    {
                        // Same kind, or too short to split: the kinds are combined and the whole
                        // mark is restyled with the result.
                        _currentKind = _styleProvider.Combine(_currentKind, sourceBlock.Kind);
                        currentBlock = new OverlayBlock(_styleProvider.Evaluate(_currentKind), currentBlock.Start, nextEnd - currentBlock.Start);
                    }
                }
            }

            // The last open mark is added here, because the loop adds a mark only when a later one
            // replaces it.
            if (currentBlock.Length > 0)
                marks.Add(currentBlock);

            return marks.ToArray();
        }
    }
}
