using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dravidor.GUI.Portable.AdvancedEditor;
using Xunit;

// The scroll-bar marks of the editor (ScrollMarkers, used by TerminalPresenter's search): highlight ranges in text
// lines become blocks on the scroll-bar track; blocks closer than the theme's length + spacing merge.
public class EditorControlTests
{
	enum Mark { None, Found, Current }

	class Ranges : LogicalOverlayAdapter<Mark>, IHighlighter<Mark>
	{
		public List<EnumRange<Mark>> Blocks = new List<EnumRange<Mark>>();
		public int Generation { get; set; }
		public IEnumerable<EnumRange<Mark>> GetHighlightBlocks() => Blocks;
	}

	// Styles need brushes (WPF): the test keeps the kind each block was styled for, in order; Current wins a merge.
	class Styles : IComparer2<Mark>
	{
		public List<Mark> Styled = new List<Mark>();
		public OverlayStyle Evaluate(Mark value) { Styled.Add(value); return default(OverlayStyle); }
		/// <summary>
		/// Current outranks Found, so a merged block of both kinds is styled Current.
		/// </summary>
		public Mark Combine(Mark first, Mark second) => first > second ? first : second;
	}

	// ScrollBarTheme's brushes need WPF; its numbers are all the markers read.
	static ScrollBarTheme Theme()
	{
		// The constructor is skipped because the brushes need WPF; only the two lengths below are
		// set.
		var theme = (ScrollBarTheme)RuntimeHelpers.GetUninitializedObject(typeof(ScrollBarTheme));
		theme.MinimumHighlightBlockLength = 5;
		theme.MinimumHighlightBlockSpacing = 5;
		return theme;
	}

	static (int start, int length)[] Marks(Ranges ranges, int trackLength, int textLength, Styles styles = null)
	{
		var pager = ScrollMarkers.CreateMarkers(ranges, styles ?? new Styles());
		return pager.GetScrollBars(trackLength, textLength, Theme()).Select(b => (b.Start, b.Length)).ToArray();
	}

	[Fact]
	public void NearbyMarksMergeAndDistantOnesStaySeparate()
	{
		var ranges = new Ranges();
		ranges.Blocks.Add(new EnumRange<Mark>(Mark.Found, 100, 10));
		ranges.Blocks.Add(new EnumRange<Mark>(Mark.Found, 140, 10));
		ranges.Blocks.Add(new EnumRange<Mark>(Mark.Found, 500, 10));

		// 1000 lines on a 100-pixel track: 100..110 → 10..11, widened to the minimum length 5.
		Assert.Equal(new[] { (10, 5), (50, 5) }, Marks(ranges, 100, 1000));
	}

	[Fact]
	public void MergedMarkOfTwoKindsTakesTheStrongerOneWhenTooShortToSplit()
	{
		var ranges = new Ranges();
		ranges.Blocks.Add(new EnumRange<Mark>(Mark.Current, 10, 1));
		ranges.Blocks.Add(new EnumRange<Mark>(Mark.Found, 12, 1));
		var styles = new Styles();
		Assert.Equal(new[] { (10, 5) }, Marks(ranges, 100, 100, styles));
		Assert.Equal(Mark.Current, styles.Styled.Last());
	}

	[Fact]
	public void LongMergedMarkOfTwoKindsIsSplitAtTheSecondKind()
	{
		var ranges = new Ranges();
		ranges.Blocks.Add(new EnumRange<Mark>(Mark.Found, 10, 10));
		ranges.Blocks.Add(new EnumRange<Mark>(Mark.Current, 21, 9));
		var styles = new Styles();
		// The first mark runs from 10 up to where the second kind starts at 21, hence length 11.
		Assert.Equal(new[] { (10, 11), (21, 9) }, Marks(ranges, 100, 100, styles));
		Assert.Equal(new[] { Mark.Found, Mark.Current }, styles.Styled);
	}

	[Fact]
	public void MarksAreRecomputedOnlyWhenTheRangesOrTrackChange()
	{
		var ranges = new Ranges();
		ranges.Blocks.Add(new EnumRange<Mark>(Mark.Found, 10, 10));
		var pager = ScrollMarkers.CreateMarkers(ranges, new Styles());
		var theme = Theme();
		var first = pager.GetScrollBars(100, 100, theme);
		ranges.Blocks[0] = new EnumRange<Mark>(Mark.Found, 60, 10);
		// The block changed but Generation did not, so the cached array comes back as is.
		Assert.Same(first, pager.GetScrollBars(100, 100, theme));

		ranges.Generation++;
		Assert.Equal(60, pager.GetScrollBars(100, 100, theme).Single().Start);
		Assert.Equal(30, pager.GetScrollBars(50, 100, theme).Single().Start);
		Assert.Equal(ranges.Generation, pager.Count);
	}
}
