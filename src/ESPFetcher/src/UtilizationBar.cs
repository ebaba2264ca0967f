/*
 * Draws a horizontal bar from UsageRange items whose Start and End are fractions of the width.
 * UpdateBlocks runs again whenever ItemsSource or ActualWidth changes. It turns the sorted ranges
 * into pixel UsageBlocks: gaps become background blocks and narrow neighbours are merged. Default
 * ranges alternate the odd and even brushes, while other kinds use the delta brushes. OnRender
 * paints those blocks, then a highlight outline, then the border. Moving the mouse selects the
 * block under the pointer if it carries a HighlightRange, which raises BlockSelected, and mouse
 * presses on it raise BlockClicked or BlockDoubleClicked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using MeldeTia.Tools;
using System;

public class UtilizationBar : FrameworkElement
{
	public UtilizationBar()
	{
	}

	public System.Collections.IEnumerable ItemsSource
	{
		get { return (System.Collections.IEnumerable)GetValue(ItemsSourceProperty); }
		set { SetValue(ItemsSourceProperty, value); }
	}

	public System.Collections.IEnumerable ExtraHighlightsSource
	{
		get { return (System.Collections.IEnumerable)GetValue(ExtraHighlightsSourceProperty); }
		set { SetValue(ExtraHighlightsSourceProperty, value); }
	}

	public Brush RedDeltaBrush
	{
		get { return (Brush)GetValue(RedDeltaBrushProperty); }
		set { SetValue(RedDeltaBrushProperty, value); }
	}

	public Brush BackgroundBrush
	{
		get { return (Brush)GetValue(BackgroundProperty); }
		set { SetValue(BackgroundProperty, value); }
	}

	public Brush GreenDeltaBrush
	{
		get { return (Brush)GetValue(GreenDeltaBrushProperty); }
		set { SetValue(GreenDeltaBrushProperty, value); }
	}

	public Brush OddBrush
	{
		get { return (Brush)GetValue(OddBrushProperty); }
		set { SetValue(OddBrushProperty, value); }
	}

	public Brush EvenBrush
	{
		get { return (Brush)GetValue(EvenBrushProperty); }
		set { SetValue(EvenBrushProperty, value); }
	}

	public Brush BorderBrush
	{
		get { return (Brush)GetValue(BorderBrushProperty); }
		set { SetValue(BorderBrushProperty, value); }
	}

	public double BorderWidth
	{
		get { return (double)GetValue(BorderWidthProperty); }
		set { SetValue(BorderWidthProperty, value); }
	}

	public Brush HighlightBrush
	{
		get { return (Brush)GetValue(HighlightBrushProperty); }
		set { SetValue(HighlightBrushProperty, value); }
	}

	public double HighlightBorderWidth
	{
		get { return (double)GetValue(HighlightBorderWidthProperty); }
		set { SetValue(HighlightBorderWidthProperty, value); }
	}

	/// <summary>
	/// Blocks are already in pixels and are drawn as they are, while extra highlights are still
	/// fractions and are scaled by ActualWidth here. Highlight outlines are inset vertically by
	/// BorderWidth, and extra highlights are drawn only when no block is selected. An exception is
	/// logged and the rest of the frame is skipped.
	/// </summary>
	protected override void OnRender(DrawingContext drawingContext)
	{
		base.OnRender(drawingContext);
		double height = ActualHeight;
		try
		{
			foreach (UsageBlock block in _Blocks.EnsureNotNull())
			{
				Rect rect = new Rect(block.Start, 0, block.End - block.Start, height);
				drawingContext.DrawRectangle(block.Fill, null, rect);
			}
			if (_HighlightPen != null)
			{
				if (_SelectedBlock == null)
				{
					foreach (UsageRange range in ExtraHighlightsSource.EnsureNotNull().OfType<UsageRange>())
					{
						drawingContext.DrawRectangle(null, _HighlightPen, new Rect(range.Start * ActualWidth, BorderWidth, (range.End - range.Start) * ActualWidth, height - BorderWidth * 2.0));
					}
				}
				else
				{
					drawingContext.DrawRectangle(null, _HighlightPen, new Rect(_SelectedBlock.Start, BorderWidth, _SelectedBlock.End - _SelectedBlock.Start, height - BorderWidth * 2.0));
				}
			}
			drawingContext.DrawRectangle(null, _BorderPen, new Rect(0, 0, ActualWidth, height));
		}
		catch (Exception ex)
		{
			WindowOrderHost.LogError(ex, "failed to render memory bar");
		}
	}

	protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);
		// Pixel positions depend on ActualWidth, so width changes rebuild the blocks. Pens are
		// rebuilt only when their brush or width property changes; with the null default brushes
		// no border or highlight is drawn until a brush is set.
		if (e.Property == ItemsSourceProperty || e.Property == ActualWidthProperty)
		{
			UpdateBlocks();
		}
		else if (e.Property == BorderBrushProperty || e.Property == BorderWidthProperty)
		{
			if (BorderBrush != null)
			{
				_BorderPen = new Pen(BorderBrush, BorderWidth);
			}
			else
			{
				_BorderPen = null;
			}
		}
		else if (e.Property == HighlightBrushProperty || e.Property == HighlightBorderWidthProperty)
		{
			if (HighlightBrush != null)
			{
				_HighlightPen = new Pen(HighlightBrush, HighlightBorderWidth);
			}
			else
			{
				_HighlightPen = null;
			}
		}
		else if (e.Property == ExtraHighlightsSourceProperty)
		{
			InvalidateVisual();
		}
	}

	internal UsageBlock SelectedBlock
	{
		get { return _SelectedBlock; }
		// BlockSelected is raised only on an actual change, including a change to null, where the
		// args carry no highlights; the repaint moves the outline.
		private set
		{
			if (value == _SelectedBlock)
			{
				return;
			}
			_SelectedBlock = value;
			BlockEventArgs args = new BlockEventArgs(value);
			BlockSelected?.Invoke(this, args);
			InvalidateVisual();
		}
	}

	public event EventHandler<BlockEventArgs> BlockSelected;

	public event EventHandler<BlockEventArgs> BlockDoubleClicked;

	public event EventHandler<BlockEventArgs> BlockClicked;

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		// Only blocks carrying a HighlightRange can be selected. Blocks are ordered left to right
		// and ContainsPosition includes both ends, so a pointer exactly on a shared edge selects
		// the left block.
		SelectedBlock = _Blocks?.FirstOrDefault((UsageBlock p) => p.HasHighlight && p.ContainsPosition(e.GetPosition(this).X));
	}

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		if (_SelectedBlock != null)
		{
			BlockEventArgs args = new BlockEventArgs(_SelectedBlock);
			// The first press of a double click arrives with ClickCount 1 and has already raised
			// BlockClicked.
			if (e.ClickCount >= 2)
			{
				BlockDoubleClicked?.Invoke(this, args);
			}
			else
			{
				BlockClicked?.Invoke(this, args);
			}
		}
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		SelectedBlock = null;
	}

	protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		base.OnRenderSizeChanged(sizeInfo);
		InvalidateVisual();
	}

	/// <summary>
	/// Keeps a fraction within 0..1 so ranges outside that span are pinned to the bar's edges.
	/// </summary>
	private static double Clamp(double value)
	{
		if (value > 1.0)
		{
			return 1.0;
		}
		if (value < 0)
		{
			return 0;
		}
		return value;
	}

	/// <summary>
	/// With zero width this returns before repainting and keeps the previous blocks. On any other
	/// path the new block array is stored and a repaint is requested.
	/// </summary>
	private void UpdateBlocks()
	{
		try
		{
			List<UsageBlock> list = new List<UsageBlock>();
			int width = (int)ActualWidth;
			if (width == 0)
			{
				return;
			}
			UsageRange[] ranges = (ItemsSource?.OfType<UsageRange>()).EnsureNotNull().OrderBy((UsageRange p) => p.Start)
				.ToArray();
			// With no ranges, or only empty ones, the whole width becomes one background block.
			if (ranges.FirstOrDefault((UsageRange p) => p.End != p.Start) == null)
			{
				list.Add(new UsageBlock
				{
					Fill = BackgroundBrush,
					Start = 0,
					End = width
				});
			}
			else
			{
				// odd picks the fill for Default blocks and is reset to true after every
				// background gap, so each run of touching Default blocks starts with OddBrush.
				UsageBlock previous = null;
				bool odd = true;
				// Example at 200 px wide: ranges Default 0.01–0.30, Default 0.31–0.32 and Marker
				// 0.50–0.50 become Odd 0–60 (start 2 snapped to 0), Even 60–64 (gap of 2 closed),
				// background 64–100, red 100–101 (widened to 1 px) and background 101–200.
				foreach (UsageRange range in ranges)
				{
					int start = (int)Math.Round(Clamp(range.Start) * width);
					int end = (int)Math.Round(Clamp(range.End) * width);
					// A first range starting within 4 pixels of the left edge is stretched to 0;
					// otherwise the space before it becomes background.
					if (previous == null)
					{
						if (start < 4)
						{
							start = 0;
						}
						else
						{
							list.Add(new UsageBlock
							{
								Fill = BackgroundBrush,
								Start = 0,
								End = start
							});
						}
					}
					if (previous != null)
					{
						// Gaps of 4 pixels or more become background blocks. Smaller gaps, and
						// overlaps, are closed by starting this block where the previous one ends.
						if (start - previous.End >= 4)
						{
							list.Add(new UsageBlock
							{
								Fill = BackgroundBrush,
								Start = previous.End,
								End = start
							});
							odd = true;
						}
						else
						{
							start = previous.End;
							// Non-Default kinds need only 1 pixel; if none is left, the block
							// starts one pixel before its end and overlaps the previous block.
							if (range.Kind != RangeKind.Default)
							{
								if (end - start < 1)
								{
									start = end - 1;
								}
							}
							else if (end - start < 4)
							{
								// A Default range that would be narrower than 4 pixels takes 4
								// pixels from a wide (at least 8), unmerged previous block; for
								// example, previous 0–60 and a range at 62–63 become 0–59 and
								// 59–63. Otherwise it is folded into the previous block, whose
								// single Range moves into a Ranges list; that block extends to
								// this range's end, and no new block or brush change is made.
								if (previous.End - previous.Start >= 8 && previous.Ranges == null)
								{
									start = end - 4;
									previous.End = start;
								}
								else
								{
									if (previous.Ranges == null)
									{
										previous.Ranges = new List<UsageRange> { previous.Range };
										previous.Range = null;
									}
									previous.Ranges.Add(range);
									previous.End = Math.Max(previous.End, end);
									continue;
								}
							}
						}
					}
					// Widens each block to at least 4 pixels for Default or 1 for other kinds,
					// capped at the bar width; a Marker at 0.5 of 200 px starts and ends at 100,
					// so its end becomes 101.
					int minEnd = Math.Min(width, start + ((range.Kind != RangeKind.Default) ? 1 : 4));
					if (end < minEnd)
					{
						end = minEnd;
					}
					Brush fill;
					// Marker uses RedDeltaBrush and Delta uses GreenDeltaBrush; only Default
					// blocks advance the odd/even alternation.
					if (range.Kind == RangeKind.Default)
					{
						fill = ((!odd) ? EvenBrush : OddBrush);
						odd = !odd;
					}
					else
					{
						fill = ((range.Kind != RangeKind.Delta) ? RedDeltaBrush : GreenDeltaBrush);
					}
					list.Add(previous = new UsageBlock
					{
						Fill = fill,
						Start = start,
						End = end,
						Range = range
					});
				}
				// A tail shorter than 4 pixels is absorbed into the last block; otherwise it is
				// filled with background, as in 101–200 above.
				UsageBlock last = list[list.Count - 1];
				if (width - last.End < 4)
				{
					last.End = width;
				}
				else
				{
					list.Add(new UsageBlock
					{
						Fill = BackgroundBrush,
						Start = last.End,
						End = width
					});
				}
			}
			_Blocks = list.ToArray();
		}
		catch (Exception ex)
		{
			WindowOrderHost.LogError(ex, "failed to place utilization blocks");
			// On failure the blocks are dropped, so OnRender draws only the border.
			_Blocks = null;
		}
		InvalidateVisual();
	}

	public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(object), typeof(UtilizationBar), new PropertyMetadata(null));

	public static readonly DependencyProperty ExtraHighlightsSourceProperty = DependencyProperty.Register("ExtraHighlightsSource", typeof(System.Collections.IEnumerable), typeof(UtilizationBar), new PropertyMetadata(null));

	public static readonly DependencyProperty RedDeltaBrushProperty = DependencyProperty.Register("RedDeltaBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(Brushes.Red));

	public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(null));

	public static readonly DependencyProperty GreenDeltaBrushProperty = DependencyProperty.Register("GreenDeltaBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(Brushes.Green));

	public static readonly DependencyProperty OddBrushProperty = DependencyProperty.Register("OddBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(Brushes.LightBlue));

	public static readonly DependencyProperty EvenBrushProperty = DependencyProperty.Register("EvenBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(Brushes.LightSkyBlue));

	public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(null));

	public static readonly DependencyProperty BorderWidthProperty = DependencyProperty.Register("BorderWidth", typeof(double), typeof(UtilizationBar), new PropertyMetadata((object)1.0));

	public static readonly DependencyProperty HighlightBrushProperty = DependencyProperty.Register("HighlightBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(null));

	public static readonly DependencyProperty HighlightBorderWidthProperty = DependencyProperty.Register("HighlightBorderWidth", typeof(double), typeof(UtilizationBar), new PropertyMetadata((object)1.0));

	private UsageBlock[] _Blocks;

	private Pen _BorderPen;

	private Pen _HighlightPen;

	private UsageBlock _SelectedBlock;

	private const int MinBlockWidth = 4;

	private const int MinDeltaWidth = 1;

	/// <summary>
	/// Start and End are fractions of the bar width; values outside 0..1 are clamped when blocks
	/// are placed.
	/// </summary>
	public class UsageRange
	{
		public RangeKind Kind;

		public double Start;

		public double End;

		public override string ToString()
		{
			return string.Format("{0} : {1:f2} .. {2:f2}", Kind, Start, End);
		}
	}

	/// <summary>
	/// Only blocks built from a HighlightRange can become SelectedBlock and so raise the block
	/// events.
	/// </summary>
	public class HighlightRange : UsageRange
	{
		public string Label;

		public override string ToString()
		{
			return string.Format("{0} ({1}) : {2:f2} .. {3:f2}", Label, Kind, Start, End);
		}
	}

	/// <summary>
	/// Pixel span of one drawn segment. It holds a single Range, or, after merging, a Ranges list
	/// with Range set to null; background blocks hold neither.
	/// </summary>
	internal class UsageBlock
	{
		public int Start;

		public int End;

		public Brush Fill;

		public UsageRange Range;

		public List<UsageRange> Ranges;

		public bool HasHighlight
		{
			get
			{
				if (!(Range is HighlightRange))
				{
					return Ranges?.OfType<HighlightRange>().FirstOrDefault() != null;
				}
				return true;
			}
		}

		public bool ContainsPosition(double position)
		{
			return position >= Start && position <= End;
		}

		public override string ToString()
		{
			return string.Format("{0} .. {1}: {2}", Start, End, Fill);
		}
	}

	/// <summary>
	/// Highlights holds the HighlightRanges of a merged block or the single HighlightRange of a
	/// plain block; it is null when there is no block or no highlight in it.
	/// </summary>
	public class BlockEventArgs : EventArgs
	{
		public readonly HighlightRange[] Highlights;

		internal BlockEventArgs(UsageBlock block)
		{
			Highlights = block?.Ranges?.OfType<HighlightRange>().ToArray();
			if (Highlights == null)
			{
				Highlights = new HighlightRange[1] { (block?.Range as HighlightRange) };
			}
			HighlightRange[] highlights = Highlights;
			if (highlights.FirstOrDefault() == null)
			{
				Highlights = null;
			}
		}
	}

	public enum RangeKind
	{
		Default,
		Marker,
		Delta
	}
}
