using System;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Editor
{
	/// <summary>
	/// Moves the caret and selection over _View's layout. Between calls it keeps a column hint for
	/// vertical moves and an anchor for extended selections.
	/// </summary>
	public class StructuredDocumentWalker : TextDocumentCommands.ISelectionCommands, Dravidor.ObjectSystem.ISystematicCommandTarget
	{
		public StructuredDocumentWalker(IEditorSession doc, ILayoutEngine view)
		{
			_Document = doc;
			_Document.Changed += _Document_VisualStateChanged;
			_Document.Document.StateChanged += InnerDocument_ProcessAdvancedEditEvent;
			_View = view;
			_Document.Caret.SelectionChanged += LogicalSelection_CaretMoved;
		}

		public int PageUpDownAmount { get; set; } = 1;

		private void LogicalSelection_CaretMoved(object sender, CoordinatesChangedEventArgs e)
		{
			// Clears the selection anchor so the next extended move re-anchors at the caret.
			if (e.Kind == ToggleState2.On)
				_BasePosition = default(EditPosition);
		}

		/// <summary>
		/// Save writes the caret and selection into the payload. Restore applies them only when the
		/// payload's document is IStateRestorable and has a state.
		/// </summary>
		void InnerDocument_ProcessAdvancedEditEvent(object sender, DocumentEventArgs e)
		{
			if (e is SaveStateEventArgs durEvent)
				durEvent.Payload.State = new EditState
				{
					Position = _Document.Caret.CaretPosition,
					Span = _Document.Caret.Selection
				};
			else if (e is RestoreStateEventArgs prcEvent && prcEvent.Payload.Document is IStateRestorable undo)
			{
				var state = undo.RestoredState;
				if (state != null)
				{
					_Document.Caret.CaretPosition = state.Position;
					_Document.Caret.Selection = state.Span;
				}
			}
		}

		private void _Document_VisualStateChanged(object sender, FlagsEventArgs e)
		{
			// Only bool-flag changes drop the cached column.
			if (e is FlagsEventArgs.BoolFlagsEventArgs)
				_ColumnAlignentForVerticalNavigation = null;
		}

		/// <summary>
		/// Returns position unchanged when it has no line or the move finds no target. coordsHint
		/// is filled on the first vertical move and reused by later ones.
		/// </summary>
		private EditPosition GetCaretPosAfterMove(TextDocumentCommands.RelativePositionType type, EditPosition position, ref IRangeResolver coordsHint, bool isSelectionExtension)
		{
			if (position.Line == null)
				return position;
			var isVirtual = (position.Line.Kind & ItemFlags.Two) != 0;
			switch (type)
			{
				case TextDocumentCommands.RelativePositionType.Left:
					// Without Shift, Left collapses an existing selection to its start instead of
					// moving.
					if (_Document.SelectionPositions.IsValid && !isSelectionExtension)
						return _Document.SelectionPositions.NormalizeWith(_View).Start;
					if (position.Offset > 1)
						return new EditPosition(position.Line, position.Anchor, position.Offset - 1);
					else if (position.Offset == 1)
					{
						// At offset 1 the move normally goes to 0 in the same run. When the
						// preceding run's Outline is default, it continues into that earlier run
						// instead.
						if (_View.Wrap(position.Line, position.Anchor, -1, -1).OfType<ITokenRange>().FirstOrDefault() is IHasOutline layoutLine && layoutLine.Outline == default(ActivationState))
							position = new EditPosition(position.Line, position.Anchor, 0);
						else
							return new EditPosition(position.Line, position.Anchor, position.Offset - 1);
					}

					ITokenRange prevLine = null;

					if (position.Anchor != null)
					{
						// Becomes true once an empty or hidden run is passed. The next visible run
						// of length 5 then gets offset 5 instead of 4.
						var skipNullNulls = false;
						foreach (ITokenRange line in _View.Wrap(position.Line, position.Anchor, -1, -1).OfType<ITokenRange>())
						{
							prevLine = line;
							if (line.Length > 0 && (isVirtual || (line.Kind & ItemFlags.Two) == 0))
							{
								return new EditPosition(position.Line, line, line.Length - (skipNullNulls ? 0 : 1));
							}
							else
								skipNullNulls = true;
						}
					}

					// On the first line the caret stays on this line at offset 0 of the last run
					// visited.
					var previousLine = AdvanceLine(position.Line, -1, !isVirtual);
					if (previousLine == null)
						return new EditPosition(position.Line, prevLine, 0);

					var lastRun = _View.Wrap(previousLine, null, 0, -1).OfType<ITokenRange>().FirstOrDefault();
					if (lastRun == null)
						return new EditPosition(previousLine, null, 0);
					return new EditPosition(previousLine, lastRun, lastRun.Length);
				case TextDocumentCommands.RelativePositionType.Right:
					// Without Shift, Right collapses an existing selection to its end.
					if (_Document.SelectionPositions.IsValid && !isSelectionExtension)
						return _Document.SelectionPositions.NormalizeWith(_View).End;
					if (position.Anchor != null && position.Offset < position.Anchor.Length)
						return new EditPosition(position.Line, position.Anchor, position.Offset + 1);

					var skipNullNulls2 = false;
					foreach (var line in _View.Wrap(position.Line, position.Anchor, position.Anchor != null ? 1 : 0, 1).OfType<ITokenRange>())
					{
						if (line.Length > 0 && (isVirtual || (line.Kind & ItemFlags.Two) == 0))
							return new EditPosition(position.Line, line, skipNullNulls2 ? 0 : 1);
						if (line is IHasOutline layout)
							skipNullNulls2 = layout.Outline == ActivationState.Active;
						else
							skipNullNulls2 = true;
					}

					// On the last line, Right leaves the position unchanged.
					var nextLine = AdvanceLine(position.Line, 1, !isVirtual);
					if (nextLine == null)
						return position;
					return new EditPosition(nextLine, null, 0);
				case TextDocumentCommands.RelativePositionType.Up:
				case TextDocumentCommands.RelativePositionType.Down:
				case TextDocumentCommands.RelativePositionType.PreviousPage:
				case TextDocumentCommands.RelativePositionType.NextPage:
					// PageUpDownAmount defaults to 1, so paging moves like Up and Down unless it
					// is set.
					int verticalLines;
					switch (type)
					{
						case TextDocumentCommands.RelativePositionType.Up:
							verticalLines = -1;
							break;
						case TextDocumentCommands.RelativePositionType.Down:
							verticalLines = 1;
							break;
						case TextDocumentCommands.RelativePositionType.PreviousPage:
							verticalLines = -PageUpDownAmount;
							break;
						case TextDocumentCommands.RelativePositionType.NextPage:
							verticalLines = PageUpDownAmount;
							break;
						default:
							verticalLines = 0;
							break;
					}

					var refLine = AdvanceLine(position.Line, verticalLines, !isVirtual, true);
					if (refLine == null || refLine == position.Line)
						return position;

					// The hint comes from the starting position, so consecutive vertical moves
					// keep one column across shorter lines.
					if (coordsHint == null)
						coordsHint = _View.Locate(position);
					var layoutCand = coordsHint?.Resolve(refLine);

					// Fallback is the target line's last run with offset int.MaxValue.
					if (layoutCand == null)
						return new EditPosition(refLine, _View.Wrap(refLine, null, 0, -1).OfType<ITokenRange>().FirstOrDefault(), int.MaxValue);
					return layoutCand.Value;
				case TextDocumentCommands.RelativePositionType.StartOfLine:
					// Goes to the first non-break run start. If the caret is already there, it
					// goes to the line start with a null run instead.
					foreach (var run in _View.Wrap(position.Line, null, 0, 1).OfType<ITokenRange>())
					{
						if (run is VirtualLineBreak)
							continue;
						var cand = new EditPosition(position.Line, run, 0);
						if (_View.Distance(cand, position) == 0)
							break;
						return cand;
					}

					return new EditPosition(position.Line, null, 0);
				case TextDocumentCommands.RelativePositionType.EndOfLine:
					var endOfLine = _View.Wrap(position.Line, null, 0, -1).OfType<ITokenRange>().FirstOrDefault();
					if (endOfLine != null)
						return new EditPosition(position.Line, endOfLine, endOfLine.Length);
					return new EditPosition(position.Line, null, 0);
				case TextDocumentCommands.RelativePositionType.StartOfDocument:
					// In an empty document this breaks out and returns position unchanged.
					var firstLine = _View.Measure(null, 0, 1, true).FirstOrDefault();
					if (firstLine != null)
						return new EditPosition(firstLine, null, 0);
					break;
				case TextDocumentCommands.RelativePositionType.EndOfDocument:
					var lastLine = _View.Measure(null, 0, -1, true).FirstOrDefault();
					if (lastLine == null)
						return position;
					var lastLineRun = _View.Wrap(lastLine, null, 0, -1).OfType<ITokenRange>().FirstOrDefault();
					if (lastLineRun != null)
						return new EditPosition(lastLine, lastLineRun, lastLineRun.Length);
					return new EditPosition(lastLine, null, 0);
				case TextDocumentCommands.RelativePositionType.PreviousWord:
				case TextDocumentCommands.RelativePositionType.NextWord:
					var word = TextExtensions.GetWordRange(_Document, type == TextDocumentCommands.RelativePositionType.PreviousWord ? ConnectionState.GoPrevWord : ConnectionState.GoNextWord, true, null);
					if (word.IsValid)
					{
						var pos = type == TextDocumentCommands.RelativePositionType.PreviousWord ? word.Start : word.End;
						if (!isSelectionExtension)
						{
							var docText = _Document.Document.GetEntry(pos.Line).Text;
							if (docText != null)
							{
								if (type == TextDocumentCommands.RelativePositionType.NextWord)
								{
									// Without Shift, NextWord steps past a word end equal to the
									// caret, then skips whitespace to reach the next word.
									if (pos == _Document.Caret.CaretPosition && pos.CharOffset < docText.Length)
										pos.CharOffset++;
									while (pos.CharOffset < docText.Length && char.IsWhiteSpace(docText[pos.CharOffset]))
										pos.CharOffset++;
								}
								else if (word.Start.CharOffset == word.End.CharOffset && pos.CharOffset > 0)
									pos.CharOffset--;
							}
						}
						// When the word move makes no progress, a single Left or Right step is
						// tried instead.
						if (pos == _Document.Caret.CaretPosition)
							return type == TextDocumentCommands.RelativePositionType.PreviousWord ? GetCaretPosAfterMove(TextDocumentCommands.RelativePositionType.Left, position, ref coordsHint, isSelectionExtension) : GetCaretPosAfterMove(TextDocumentCommands.RelativePositionType.Right, position, ref coordsHint, isSelectionExtension);
						return _Document.Model.ToPosition(pos);
					}
					break;
			}
			return position;
		}

		IProjectNode AdvanceLine(IProjectNode line, int amount, bool skipVirtualLines, bool fullScan = false)
		{
			// Lines flagged Four are measured from their parent. A result with a parent is mapped
			// back to it.
			bool wasVirtualLine = (line.Kind & ItemFlags.Four) != 0;
			if (wasVirtualLine && line.Parent != null)
				line = line.Parent;

			var result = _View.Measure(line, amount, amount, fullScan).SkipWhileHidden(skipVirtualLines).FirstOrDefault();

			if (wasVirtualLine)
			{
				//restore parent line from a virtual child if necessary
				if (result?.Parent != null)
					result = result.Parent;
			}

			return result;
		}

		IRangeResolver _ColumnAlignentForVerticalNavigation;

		public void GoToRelativePosition(IMessageSender editor, TextDocumentCommands.RelativePositionType type, bool isSelectionExtension)
		{
			// The cache is written back only after the move, overriding any value handlers stored
			// during it.
			var cachedVerticalAlignment = _ColumnAlignentForVerticalNavigation;
			var pos = GetCaretPosAfterMove(type, _Document.CaretPosition, ref cachedVerticalAlignment, isSelectionExtension);

			switch (type)
			{
				case TextDocumentCommands.RelativePositionType.Up:
				case TextDocumentCommands.RelativePositionType.Down:
				case TextDocumentCommands.RelativePositionType.NextPage:
				case TextDocumentCommands.RelativePositionType.PreviousPage:
					break;
				default:
					cachedVerticalAlignment = null;		// the user navigated somewhere, the cached column is no longer actual
					break;
			}

			GoToResolvedPosition(pos, null, isSelectionExtension, false);
			_ColumnAlignentForVerticalNavigation = cachedVerticalAlignment;
		}

		public void GoToVisualPosition(IMessageSender editor, EditPosition position, MatchMode viewHint, bool isSelectionExtension, bool doNotSetCaret)
			=> GoToResolvedPosition(position, viewHint, isSelectionExtension, doNotSetCaret);

		public void SelectCurrentWord(IMessageSender editor)
		{
			var curWord = TextExtensions.GetWordRange(_Document, ConnectionState.Disconnected, false, null);
			if (curWord.IsValid)
			{
				_Document.Caret.CaretPosition = curWord.End;
				_Document.Caret.Selection = curWord;
			}
		}

		public void SelectCurrentWordEx(IMessageSender editor, EditPosition position, bool selectionExtension)
		{
			// Without extension, position is ignored and the word at the caret is selected.
			if(selectionExtension)
			{
				var pos = _Document.Model.ToSource(position);
				var curWord = TextExtensions.GetWordRange(_Document, ConnectionState.Disconnected, false, pos);
				if (curWord.IsValid)
				{
					_Document.Caret.Selection = curWord;
				}
			}
			else
				SelectCurrentWord(editor);
		}

		/// <summary>
		/// Positions without a line are ignored. _BasePosition is the selection anchor. It is set
		/// on the first extended move and cleared on a plain move, except that doNotSetCaret makes
		/// position the new anchor.
		/// </summary>
		void GoToResolvedPosition(EditPosition position, MatchMode? viewHint, bool isSelectionExtension, bool doNotSetCaret)
		{
			if (!position.HasLine)
				return;

			if (isSelectionExtension && !_BasePosition.HasLine)
			{
				_BasePosition = _Document.CaretPosition;
				_BaseViewMode = viewHint;
			}

			if (!doNotSetCaret)
				_Document.CaretPosition = position;

			if (isSelectionExtension)
			{
				// If the view mode differs from the anchor's, the caret moves but the selection is
				// left as it is.
				if (_BaseViewMode != null && viewHint != null && _BaseViewMode != viewHint)
					return;
				_Document.SelectionPositions = new EditRange(_BasePosition, position);
			}
			else
			{
				_Document.SelectionPositions = default(EditRange);
				if (doNotSetCaret)
					_BasePosition = position;
				else
					_BasePosition = default(EditPosition);
			}
		}

		readonly ILayoutEngine _View;
		IEditorSession _Document;
		EditPosition _BasePosition;
		MatchMode? _BaseViewMode;
	}
}
