using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ZalmeZa.Editor.Coordinates;
using SegmentElement=HighlightPresenter.HighlightSegmentElement;
using SegmentSpan=HighlightPresenter.HighlightSegmentElement.HighlightSpan;
using System.Windows;
using Dravidor.GUI.Portable.AdvancedEditor;

public class HighlightLayoutProvider : ILayoutProvider2
	{
		private readonly EnumBrushSet<TokenKind2> brushes;
		private readonly IItemsSource source;

		protected bool useBorder;

		public HighlightLayoutProvider(EnumBrushSet<TokenKind2> brushes, IItemsSource source)
		{
			this.brushes = brushes;
			this.source = source;
		}

		public ILayoutPassSession BeginLayoutPass(IEditorContext context)
		{
			return new HighlightPass(this, context.View, context.Theme);
		}

		protected virtual bool ShouldHighlight(TokenKind2 kind)
		{
			return true;
		}

		protected virtual IControlsLayer GetLayer(ILineView line)
		{
			return line.BelowSelectionHighlightLayer;
		}

		class HighlightSpan
		{
			public readonly TextRange2 Span;
			public readonly IMarkedRange Marker;

			public HighlightSpan(IMarkedRange marker)
			{
				Span = new TextRange2(marker.Start?.Position ?? SourceCoordinates.Invalid, marker.End?.Position ?? SourceCoordinates.Invalid);
				Marker = marker;
			}

			public bool HasRange => Span.IsValid;
		}

		class HighlightPass : ILayoutPassSession, IDisposable
		{
			private readonly HighlightLayoutProvider provider;
			private readonly ILayoutEngine view;
			private readonly HighlightSpan[] spans;
			private int nextIndex;
			public ReadyState Pass => ReadyState.Ready;
			List<HighlightSpan> activeSpans = new List<HighlightSpan>();
			public HighlightPass(HighlightLayoutProvider provider, ILayoutEngine view, AdvancedEditorTheme theme)
			{
				this.provider = provider;
				this.view = view;
				// Markers whose range is not valid are dropped, and the rest are sorted by start
				// line so the scan below can walk them with a single forward index.
				spans = provider.source.Items.Select(marker => new HighlightSpan(marker)).Where(span => span.HasRange).OrderBy(span => span.Span.Start.Line).ToArray();
			}

			public ILayoutElement CreateLineRelatedElement(ILineView line, ILayoutElement previous)
			{
				bool startsHere = false;
				// nextIndex only moves forward, so lines must be requested in increasing order.
				// Every span that starts on or before this line becomes active.
				while (nextIndex < spans.Length && PositionExtensions.DistanceBetween(view, spans[nextIndex].Marker.Start.Line, line.Line) <= 0)
				{
					// startsHere is true only when no span was active before this line, so this
					// line gets no upward extension.
					if (activeSpans.Count == 0)
						startsHere = true;
					activeSpans.Add(spans[nextIndex++]);
				}

				for (int i = 0; i < activeSpans.Count; i++)
				{
					// Spans that end before this line are removed. The i-- keeps the loop from
					// skipping the element that shifts into slot i.
					if (PositionExtensions.DistanceBetween(view, activeSpans[i].Marker.End.Line, line.Line) < 0)
						activeSpans.RemoveAt(i--);
				}

				if (activeSpans.Count > 0)
					if (provider.brushes.GetPair(activeSpans.Last().Marker.Kind).Background is Brush brush)
					{
						Rect area = line.InlineAreaRelativeToLine;
						// On continuation lines the area grows upward to cover the gap above the
						// inline area, so adjacent lines join. For example, an inline top of 4 and
						// an entire top of 0 give a rect at 0,0 that is 4 units taller. Left is
						// also reset to 0.
						if (!startsHere)
						{
							Rect entireArea = line.EntireAreaRelativeToLine;
							if (entireArea.Top <= area.Top)
							{
								int extraHeight = (int)(area.Top - entireArea.Top);
								area = new Rect(0, 0, area.Width, area.Height + extraHeight);
							}
						}

						SegmentSpan segment = new SegmentSpan((int)area.Left, (int)area.Right, brush);
						// An identical previous element is returned as is rather than allocating a
						// new one.
						if (previous is SegmentElement element && element.Spans.Length == 1 && element.Spans[0].Equals(segment) && element.BoundsMatch(area))
							return previous;

						return new SegmentElement(provider.GetLayer(line), area, new SingleItemList<SegmentSpan>(segment), provider.useBorder);
					}

				return null;
			}

			public void Dispose()
			{
			}
		}
	}
