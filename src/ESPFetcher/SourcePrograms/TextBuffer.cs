/*
 * Keeps document text as a list of lines and applies TextEdit2 batches to it. ResolveCoordinates
 * runs inside an edit group from Subscribe. It normalizes and orders the edits and turns each into
 * an EditTranslation. StateChanged may veto an edit before it runs; otherwise the affected lines
 * are replaced, the translation is recorded in the group, and listeners are notified. Reads and
 * edits lock the line list, which is also exposed as Tag so that helpers such as GetTextInRange
 * take the same lock.
 */
using System.Linq;

public class TextBuffer : IEditorHost
{
	/// <summary>
	/// Collects the translations applied while one Subscribe group is open.
	/// </summary>
	private class EditGroup : MatchSource
	{
		private System.Collections.Generic.List<EditTranslation> edits = new System.Collections.Generic.List<EditTranslation>();

		public override System.Collections.Generic.IEnumerable<EditTranslation> Matches => edits;

		public EditGroup(IRelatedGroupRequestor requestor, string name)
			: base(requestor, name)
		{
		}

		public void Record(EditTranslation edit)
		{
			edits.Add(edit);
		}
	}

	private System.Collections.Generic.List<TextLine> lines;

	private bool isEnabled;

	private EditGroup activeGroup;

	private readonly EventRaiser<IEditorHost, OpenEventArgs, ErrorCode2> snapshotEvents = new EventRaiser<IEditorHost, OpenEventArgs, ErrorCode2>();

	public bool IsEnabled
	{
		get
		{
			return isEnabled;
		}
		set
		{
			if (value != isEnabled)
			{
				isEnabled = value;
				this.IsEnabledChanged?.Invoke(this, value);
			}
		}
	}

	public object Tag => lines;

	public bool IsEmpty
	{
		get
		{
			// Empty means exactly one line of zero length, which is the state an empty string
			// splits into.
			if (lines.Count == 1)
			{
				return lines[0].Length == 0;
			}
			return false;
		}
	}

	public string Text
	{
		get
		{
			string result;
			lock (lines)
			{
				result = TextLine.JoinLines(lines);
			}
			return result;
		}
		set
		{
			// Replaces the whole text; null is treated as empty.
			ResolveCoordinates(null, new TextEdit2[1] { TextEdit2.ForText(value ?? "", ComparisonKind.Greater) });
		}
	}

	public int Depth
	{
		get
		{
			lock (lines)
			{
				return lines.Count;
			}
		}
	}

	public event System.EventHandler<DocumentEventArgs> StateChanged;

	public event PairHandler<IEditorHost, bool> IsEnabledChanged;

	public PriorityEventSource<IEditorHost, OpenEventArgs, ErrorCode2> SnapshotSource => snapshotEvents;

	public TextBuffer(string text = null)
	{
		lines = TextLine.SplitLines(text ?? "").ToList();
	}

	private TextLine ToLine(EditTranslation.TextPiece piece)
	{
		return TextLine.Create(piece.Text, piece.HasNewLine);
	}

	public ZalmeZa.Editor.Coordinates.SourceCoordinates ResolveCoordinates(IEditRequestor requestor, params TextEdit2[] edits)
	{
		ZalmeZa.Editor.Coordinates.SourceCoordinates result = ZalmeZa.Editor.Coordinates.SourceCoordinates.Invalid;
		// Subscribe returns null when a group is already open; using accepts null, and the edits
		// then join the open group.
		using (Subscribe(null))
		{
			EditGroup group = activeGroup;
			if (group == null)
			{
				throw new System.Exception("Failed to create edit group");
			}
			lock (lines)
			{
				foreach (TextEdit2 edit in edits)
				{
					// TextEdit2 is a class, so this rewrites each edit's own Range in place.
					NormalizeRange(ref edit.Range);
				}
				TextEdit2[] ordered = edits;
				// Edits are applied from the last start to the first, so earlier edits do not
				// shift the coordinates of later ones. An edit that ends after the start of the
				// edit before it in that order counts as an overlap. A requestor reporting IsReady
				// skips both the sorting and the check.
				if (ordered.Length > 1 && !((requestor as IReadyState)?.IsReady ?? false))
				{
					ordered = ordered.OrderByDescending((TextEdit2 item) => item.Range.Start, new SourceCoordinatesComparer()).ToArray();
					for (int i = 1; i < ordered.Length; i++)
					{
						if (ordered[i].Range.End > ordered[i - 1].Range.Start)
						{
							throw new System.ArgumentException("Found overlapping edits in a single batch");
						}
					}
				}
				TextEdit2[] batch = ordered;
				foreach (TextEdit2 pending in batch)
				{
					EditTranslation translation = TranslateEdit(pending);
					ConfirmEventArgs e = new ConfirmEventArgs(requestor, translation, group);
					this.StateChanged?.Invoke(this, e);
					// A handler that sets Accepted on the confirm event makes this edit be
					// skipped: no lines change, nothing is recorded and no open event fires.
					if (e.Accepted)
					{
						continue;
					}
					ReplaceLines(translation.StartLine, translation.OriginalLineCount, translation.ToTextPieces());
					group.Record(translation);
					OpenEventArgs opened = new OpenEventArgs(requestor, translation, group);
					this.StateChanged?.Invoke(this, opened);
					snapshotEvents.Raise(this, opened);
					// Returns the end of the last applied edit, or Invalid when every edit was
					// skipped.
					result = translation.NewEnd;
				}
				return result;
			}
		}
	}

	private void NormalizeRange(ref TextRange2 range)
	{
		if (range.Start.Line == int.MaxValue)
		{
			range = new TextRange2(new ZalmeZa.Editor.Coordinates.SourceCoordinates(lines.Count - 1, range.Start.CharOffset), range.End);
		}
		if (range.End.Line == int.MaxValue)
		{
			range = new TextRange2(range.Start, new ZalmeZa.Editor.Coordinates.SourceCoordinates(lines.Count - 1, range.End.CharOffset));
		}
		if (range.Start.IsEndOfLine)
		{
			range = new TextRange2(range.Start.WithCharOffset(lines[range.Start.Line].Text.Length), range.End);
		}
		if (range.End.IsEndOfLine)
		{
			range = new TextRange2(range.Start, range.End.WithCharOffset(lines[range.End.Line].Text.Length));
		}
	}

	/// <summary>
	/// Checks bounds, then splits the edit into kept prefix, new lines and kept suffix. For
	/// example, on line "abcdef" the range (0,2)-(0,4) with "XY" gives prefix "ab", one new line
	/// "XY", suffix "ef" and an original line count of 1. Text without a newline takes the end
	/// line's CRLF flag. With multi-line text, Less gives every new line the start line's flag, and
	/// Greater sets only the last line to the end line's flag.
	/// </summary>
	private EditTranslation TranslateEdit(TextEdit2 edit)
	{
		ZalmeZa.Editor.Coordinates.SourceCoordinates start = edit.Range.Start;
		ZalmeZa.Editor.Coordinates.SourceCoordinates end = edit.Range.End;
		if (start.Line < 0 || start.Line >= lines.Count || end.Line < 0 || end.Line >= lines.Count)
		{
			throw new System.ArgumentOutOfRangeException(string.Format("Line index is out of range. Value: {0}, Maximum: {1}", start.Line, lines.Count - 1));
		}
		string startText = lines[start.Line].Text;
		string endText = lines[end.Line].Text;
		// An offset of int.MaxValue means the end of that line; this changes only the local copy
		// used below.
		if (start.CharOffset == int.MaxValue)
		{
			start.CharOffset = startText.Length;
		}
		if (end.CharOffset == int.MaxValue)
		{
			end.CharOffset = endText.Length;
		}
		if (start.CharOffset < 0 || start.CharOffset > startText.Length)
		{
			throw new System.ArgumentOutOfRangeException(string.Format("Character offset is out of range for the start line. Value: {0}, Maximum: {1}", start.CharOffset, startText.Length));
		}
		if (end.CharOffset < 0 || end.CharOffset > endText.Length)
		{
			throw new System.ArgumentOutOfRangeException(string.Format("Character offset is out of range for the end line. Value: {0}, Maximum: {1}", end.CharOffset, endText.Length));
		}
		bool startHasCrLf = lines[start.Line].HasCrLf;
		bool endHasCrLf = lines[end.Line].HasCrLf;
		EditTranslation.TranslatedLine[] newLines;
		if (edit.NewText?.Contains("\n") != true)
		{
			newLines = new EditTranslation.TranslatedLine[1] { new EditTranslation.TranslatedLine(edit.NewText, endHasCrLf) };
		}
		else
		{
			newLines = TextLine.SplitLines(edit.NewText).Select((TextLine line) => new EditTranslation.TranslatedLine(line.Text, line.HasCrLf)).ToArray();
			if (edit.Behavior == ComparisonKind.Less)
			{
				for (int i = 0; i < newLines.Length; i++)
				{
					newLines[i].IsEndOfLine = startHasCrLf;
				}
			}
			else if (edit.Behavior == ComparisonKind.Greater)
			{
				newLines[newLines.Length - 1].IsEndOfLine = endHasCrLf;
			}
		}
		return new EditTranslation(edit, TextExtensions.GetTextInRange(this, edit.Range), start.Line, end.Line - start.Line + 1, newLines, new EditTranslation.TextSpan.PositionedSpan(startText, start.Line, 0, start.CharOffset), new EditTranslation.TextSpan.PositionedSpan(endText, end.Line, end.CharOffset));
	}

	/// <summary>
	/// Overwrites the shared lines, then inserts or removes the difference. For example, oldCount 1
	/// with 3 pieces overwrites one line, inserts two empty slots and fills them. oldCount 3 with 1
	/// piece overwrites one line and removes two.
	/// </summary>
	private void ReplaceLines(int startLine, int oldCount, EditTranslation.TextPiece[] pieces)
	{
		int common = System.Math.Min(oldCount, pieces.Length);
		for (int i = 0; i < common; i++)
		{
			lines[startLine + i] = ToLine(pieces[i]);
		}
		if (pieces.Length > oldCount)
		{
			lines.InsertRange(startLine + common, new TextLine[pieces.Length - oldCount]);
			for (int j = 0; j < pieces.Length - common; j++)
			{
				lines[startLine + common + j] = ToLine(pieces[common + j]);
			}
		}
		else if (oldCount > pieces.Length)
		{
			lines.RemoveRange(startLine + pieces.Length, oldCount - pieces.Length);
		}
		// When the replaced block reaches the buffer's end, the last line's CRLF flag is set to
		// match the line before it.
		if (startLine + pieces.Length == lines.Count && lines.Count > 1 && lines[lines.Count - 1].HasCrLf != lines[lines.Count - 2].HasCrLf)
		{
			lines[lines.Count - 1] = lines[lines.Count - 1].WithCrLf(lines[lines.Count - 2].HasCrLf);
		}
	}

	/// <summary>
	/// Negative or too-large indexes return a default line instead of throwing.
	/// </summary>
	public TextLine GetEntry(int index)
	{
		lock (lines)
		{
			if (index >= 0)
			{
				if (index >= lines.Count)
				{
					return default(TextLine);
				}
				return lines[index];
			}
			return default(TextLine);
		}
	}

	/// <summary>
	/// Opens an edit group; only one can be open at a time. A nested call returns null, or throws
	/// when throwIfNested is set. Disposing the result clears the group and raises the restore
	/// event with the same group that was passed to the save event.
	/// </summary>
	public System.IDisposable Subscribe(IRelatedGroupRequestor requestor, string name = null, bool throwIfNested = false)
	{
		if (activeGroup != null)
		{
			if (throwIfNested)
			{
				throw new System.Exception("Cannot create a nested edit group");
			}
			return null;
		}
		EditGroup group = new EditGroup(requestor, name);
		activeGroup = group;
		this.StateChanged?.Invoke(this, new SaveStateEventArgs(group));
		return new ActionDisposable(delegate
		{
			activeGroup = null;
			this.StateChanged?.Invoke(this, new RestoreStateEventArgs(group));
		});
	}

	public string[] GetNames(bool withTerminators)
	{
		lock (lines)
		{
			return lines.Select((TextLine line) => withTerminators ? line.TextWithTerminator : line.Text).ToArray();
		}
	}

	internal void EnsureLineEnding(ZalmeZa.Editor.Interfaces.LineEndingMode mode)
	{
		// Acts only on an empty buffer. A default mode is resolved from Comparers.ActiveMode,
		// where zero selects CRLF and anything else selects LF.
		if (IsEmpty)
		{
			if (mode == default(ZalmeZa.Editor.Interfaces.LineEndingMode))
			{
				mode = ((Comparers.ActiveMode == 0) ? ZalmeZa.Editor.Interfaces.LineEndingMode.CRLF : ZalmeZa.Editor.Interfaces.LineEndingMode.LF);
			}
			lines[0] = TextLine.Create("", mode == ZalmeZa.Editor.Interfaces.LineEndingMode.CRLF);
		}
	}
}
