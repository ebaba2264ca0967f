/*
 * Routes editor commands and input to collaborators sharing one editor session: a
 * StructuredDocumentWalker for selection, an EditingCommandsHandler for typing, deletion,
 * clipboard, duplication and tabs, and an UndoManager. Key presses go to EditorKeyHandler first,
 * and text input becomes ProcessTypedText calls. Each editing command reads the caret tracker,
 * builds TextEdit2 objects and hands them to the host's ResolveCoordinates once the read-only flag
 * and the optional EditFilter allow it.
 */
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using System;
using static ZalmeZa.Editor.TextDocumentCommands;
using ZalmeZa.Editor.Auxiliary;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

namespace ZalmeZa.Editor
{
	public class EditorCommandTarget : IEditableDocument, ISystematicCommandTarget
	{
		StructuredDocumentWalker _Walker;
		EditingCommandsHandler _Editing;
		UndoManager _Undo;
		bool _IsReadOnly;
		public EditorCommandTarget(IEditorSession aDocument, ILayoutEngine aSignalProvider, IDocumentViewCommands aView, INamed2 aClipboard, ConfirmationProvider aConfirmationProvider)
		{
			_Undo = new UndoManager(aDocument.Document, aDocument.Logger, aConfirmationProvider);
			_Walker = new StructuredDocumentWalker(aDocument, aSignalProvider);
			View = aView;
			_Editing = new EditingCommandsHandler(aDocument.Document, aDocument.Caret, aClipboard, aDocument);
		}

		public IMatcher EditFilter
		{
			get => _Editing.EditFilter;
			set => _Editing.EditFilter = value;
		}

		public IUndoState CreateUndoStateReference() => _Undo.CreateCurrentStateReference();

		public bool IsReadOnly
		{
			set
			{
				// One assignment keeps the editing handler, undo manager and local flag in step.
				_Editing.IsReadOnly = _Undo.IsReadOnly = _IsReadOnly = value;
			}
			get { return _IsReadOnly; }
		}

		public ISelectionCommands Selection => _Walker;
		public IDocumentViewCommands View { get; }
		public int PageUpDownAmount { set => _Walker.PageUpDownAmount = value; }
		public IEditingCommands Editing => _Editing;

		public IUndoManager Undo => _Undo;

		public void HandleKeyEvent(InputEventArgs aEvent)
		{
			switch (aEvent)
			{
				// A key press EditorKeyHandler does not consume leaves the switch with Handled
				// unchanged.
				case InputEventArgs.KeyPressEventArgs evDown:
					if (EditorKeyHandler.HandleKeyDown(evDown, this))
					{
						evDown.Handled = true;
						return;
					}
					break;
				case InputEventArgs.TextInputEventArgs evPress:
					// CR and LF both become "\n" so they take the smart-indent path; text starting
					// with a control character is dropped but the event is still marked handled.
					if (evPress.Text == "\r" || evPress.Text == "\n")
						Editing.ProcessTypedText(null, "\n");
					else if (evPress.Text.Length > 0 && evPress.Text[0] >= ' ')
						Editing.ProcessTypedText(null, evPress.Text);

					evPress.Handled = true;
					return;
			}
		}

		public bool IsSelectionModifierActive(PortableKeyModifiers aModifier) => EditorKeyHandler.HasShift(aModifier);

		class EditingCommandsHandler : TextDocumentCommands.IEditingCommands, ISystematicCommandTarget
		{
			IEditorHost _Document;
			readonly ICaretTracker _Selection;
			readonly INamed2 _Clipboard;
			readonly IEditingHost _EditingParametersContainer;
			internal bool IsReadOnly;
			public bool IsOverwriteMode { get; set; }
			public IMatcher EditFilter { get; set; }

			/// <summary>
			/// Returns Invalid without editing when read-only or when the filter returns false (a
			/// null filter passes); otherwise returns the host's ResolveCoordinates result, using
			/// EditRequestor2.Empty if no requestor is given.
			/// </summary>
			SourceCoordinates DoApplyEdit(TextEdit2 aEdit, IEditRequestor aRequestor = null)
			{
				if (IsReadOnly || EditFilter?.Matches(aRequestor, new[] { aEdit }) == false)
					return SourceCoordinates.Invalid;
				return _Document.ResolveCoordinates(aRequestor ?? _Requestor, new[] { aEdit });
			}
			IEditRequestor _Requestor = EditRequestor2.Empty;
			public EditingCommandsHandler(IEditorHost aDoc, ICaretTracker aSelection, INamed2 aClipboard, IEditingHost aEditingParametersContainer)
			{
				_Document = aDoc;
				_Selection = aSelection;
				_Clipboard = aClipboard;
				_EditingParametersContainer = aEditingParametersContainer;
			}

			public void ProcessTypedText(IMessageSender e, string aText)
			{
				// Each text-changing command returns early unless editable and
				// _Selection.CanUndo() holds.
				if (IsReadOnly || !_Selection.CanUndo())
					return;

				ValueOrMessage<ParametersEditHandler> indentRes = default;
				// For a line break at a valid caret the language may return an indentation handler
				// or a replacement text; with neither, the leading whitespace before the caret is
				// appended, so Enter after "    foo" inserts "\n    ".
				if (StringTools.IsLineBreak(aText))
				{
					var pos = _Selection.CaretPosition;
					if (pos.Valid)
					{
						indentRes = _EditingParametersContainer.Language?.HandleSmartIndentation(pos, aText, _EditingParametersContainer.GetParameters()) ?? default;
						if (indentRes.Value == null && indentRes.Message == null)
						{
							string before = _Document.GetEntry(pos.Line).Text;
							if (pos.CharOffset >= 0 && pos.CharOffset < before.Length)
								before = before.Substring(0, pos.CharOffset);
							aText += IndentUtils.GetLeadingWhitespace(before);
						}
						else if (indentRes.Message != null)
							aText = indentRes.Message;
					}
				}
				var edit = new EditRequestor2(aText);
				// With a handler, the edit and the handler run inside the scope returned by
				// _Document.Subscribe; otherwise using gets null and does nothing.
				using (indentRes.Value != null ? _Document?.Subscribe(null, null, false) : null)
				{
					if (_Selection.Selection.IsValid)
						DoApplyEdit(new TextEdit2(_Selection.Selection, aText, ComparisonKind.Less), edit);
					else
					{
						// Overwrite replaces the character after the caret only before the line
						// end, and returns before any indentation handler runs.
						if (IsOverwriteMode && _Selection.CaretPosition.CharOffset < _Document.GetEntry(_Selection.CaretPosition.Line).Text?.Length)
						{
							DoApplyEdit(new TextEdit2(_Selection.CaretPosition.ToRange(1), aText, ComparisonKind.Less), edit);
							return;
						}
						DoApplyEdit(new TextEdit2(TextRange2.Empty(_Selection.CaretPosition), aText, ComparisonKind.Less), edit);
					}
					indentRes.Value?.Invoke(_Selection.CaretPosition.Line, _EditingParametersContainer.GetParameters());
				}
			}

			public void DeleteText(IMessageSender e, bool backspace)
			{
				if (IsReadOnly || !_Selection.CanUndo())
					return;

				if (_Selection.Selection.IsValid)
					DoApplyEdit(new TextEdit2(_Selection.Selection, "", ComparisonKind.Less));
				else
				{
					var pos = _Selection.CaretPosition;
					// At column 0 backspace joins with the previous line through a range from that
					// line's column int.MaxValue to the caret; forward delete at line end removes
					// the break only if the next line has text.
					if (backspace)
					{
						if (pos.CharOffset > 0)
							DoApplyEdit(new TextEdit2(pos.ToRange(-1), "", ComparisonKind.Less));
						else if (pos.Line > 0)
							DoApplyEdit(new TextEdit2(new TextRange2(new SourceCoordinates(pos.Line - 1, int.MaxValue), pos), "", ComparisonKind.Less));
					}
					else
					{
						int? len = _Document.GetEntry(pos.Line).Length;
                        if (!len.HasValue)
                            return;
						if (pos.CharOffset < len.Value)
							DoApplyEdit(new TextEdit2(pos.ToRange(1), "", ComparisonKind.Less));
						else if (_Document.GetEntry(pos.Line + 1).HasText)
							DoApplyEdit(new TextEdit2(new TextRange2(pos, new SourceCoordinates(pos.Line + 1, 0)), "", ComparisonKind.Less));
					}
				}
			}
			/// <summary>
			/// Without a selection the caret's whole line is used, through column 0 of the next
			/// line so its break is included, or to its end on the last line; bRange reports
			/// whether a real selection existed.
			/// </summary>
			TextRange2 GetEffectiveCopyRange(out bool bRange)
			{

				var sel = _Selection.Selection.Normalized();
				bRange = sel.IsValid;

				if (!sel.IsValid)
				{
					var line = _Selection.CaretPosition.Line;
					if (line < _Document.Depth - 1)
						sel = new TextRange2(new SourceCoordinates(line, 0), new SourceCoordinates(line + 1, 0));
					else
						sel = new TextRange2(new SourceCoordinates(line, 0), new SourceCoordinates(line, _Document.GetEntry(line).Length));
				}

				return sel;
			}

			public void CopyToClipboard(IMessageSender e, bool cut)
			{
				var sel = GetEffectiveCopyRange(out var bRange);
				_Clipboard.Text = TextExtensions.GetTextInRange(_Document, sel);
				if (cut && !IsReadOnly && _Selection.CanUndo())
					DoApplyEdit(new TextEdit2(sel, "", ComparisonKind.Less));
			}
			public void PasteFromClipboard(IMessageSender e)
			{
				if (IsReadOnly || !_Selection.CanUndo())
					return;

				var text = _Clipboard.Text;
				if (string.IsNullOrEmpty(text))
					return;

				if (_Selection.Selection.IsValid)
					DoApplyEdit(new TextEdit2(_Selection.Selection, text, ComparisonKind.Greater));
				else
				{
					DoApplyEdit(new TextEdit2(TextRange2.Empty(_Selection.CaretPosition), text, ComparisonKind.Greater));
				}
			}

			public void DuplicateText(IMessageSender aEvent)
			{
				if (IsReadOnly || !_Selection.CanUndo())
					return;

				var sel = GetEffectiveCopyRange(out var bRange);
				var reversePos = _Selection.CaretPosition;
				string text = TextExtensions.GetTextInRange(_Document, sel);
				if (!bRange && reversePos.Line == _Document.Depth - 1)
				{
					int prevLine = Math.Max(0, reversePos.Line - 1);
					string nlStr = "\n";
					if (_Document.GetEntry(prevLine).HasCrLf)
						nlStr = "\r\n";
					text = nlStr + text;
				}
				var nc = DoApplyEdit(new TextEdit2(sel.End.ToEmptyRange(), text, ComparisonKind.Greater));
				if (bRange)
				{
					// The new selection spans the inserted copy, from the old end to the
					// coordinates the edit returned.
					if (nc.Valid)
						_Selection.Selection = new TextRange2(sel.End, nc);
				}
				else
					_Selection.CaretPosition = new SourceCoordinates(reversePos.Line + 1, reversePos.CharOffset);
			}

			public void SelectAll(IMessageSender aEvent)
			{
				var lc = _Document.Depth;
				if (lc == 0)
					return;

				var endPos = _Document.GetEntry(lc-1).Length;
				var rng = new TextRange2(new SourceCoordinates(0, 0), new SourceCoordinates(lc-1, endPos));
				_Selection.Selection = rng;
				_Selection.CaretPosition = rng.End;
			}

			public void ToggleOverwriteMode(IMessageSender aParam)
			{
				IsOverwriteMode = !IsOverwriteMode;
			}

			/// <summary>
			/// Builds an edit replacing only the line's leading whitespace, or null when the line
			/// has no text or nothing changes. aPos is a caret column, or -1 to ignore it. Inside
			/// the whitespace only the part before it is re-indented and the caret moves to that
			/// part's new end; beyond it the caret shifts by the length change, e.g. 4 spaces
			/// becoming 8 move column 6 to 10.
			/// </summary>
			TextEdit2 MakeEditForTabChange(int aLine, bool bIncrease, ref int aPos, EditingParameters aParameters)
			{
				string rawLine = _Document.GetEntry(aLine).Text;
				if (rawLine == null)
					return null;

				var before = IndentUtils.GetLeadingWhitespace(rawLine);
				string updated;

				if (aPos >= 0 && aPos <= before.Length)
				{
					var newPart = aParameters.DoUpdateIndent(before.Substring(0, aPos), bIncrease);
					updated = newPart + before.Substring(aPos);
					aPos = newPart.Length;
				}
				else
				{
					updated = aParameters.DoUpdateIndent(before, bIncrease);
					if (aPos >= before.Length)
						aPos = aPos + (updated.Length - before.Length);
				}

				if (updated == before)
					return null;
				return new TextEdit2(TextRange2.FromLine(aLine, 0, before.Length), updated, ComparisonKind.Less);
			}

			public void HandleTab(IMessageSender aEvent, bool bShift)
			{
				if (IsReadOnly || !_Selection.CanUndo())
					return;

				var sel = _Selection.Selection;
				var pos = _Selection.CaretPosition;
				// A multi-line selection re-indents each touched line without caret tracking; a
				// last line reached only at column 0 is excluded.
				if (sel.IsValid && sel.Start.Line != sel.End.Line)
				{
					var parameters = _EditingParametersContainer.GetParameters();
					sel = sel.Normalized();
					var edits = new System.Collections.Generic.List<TextEdit2>();
					int maxLine = sel.End.Line;
					if (sel.End.CharOffset == 0 && maxLine > 0)
						maxLine--;
					for (int l = sel.Start.Line; l <= maxLine; l++)
					{
						if (l == sel.End.Line && sel.End.CharOffset == 0)
							break;

						int pos2 = -1;
						var edit = MakeEditForTabChange(l, bShift, ref pos2, parameters);
						if (edit != null)
							edits.Add(edit);
					}

					// All line edits pass the filter together and go to the host in one call,
					// bypassing DoApplyEdit; the selection then covers the whole lines, clamped to
					// the end of the last document line.
					if (edits.Count > 0)
					{
						if (EditFilter?.Matches(null, edits.ToArray()) == false)
							return;
						_Document.ResolveCoordinates(null, edits.ToArray());
						SourceCoordinates newEnd = new SourceCoordinates(maxLine + 1, 0);
						if (newEnd.Line >= _Document.Depth)
							newEnd = new SourceCoordinates(_Document.Depth - 1, _Document.GetEntry(_Document.Depth - 1).Length);
						_Selection.Selection = new TextRange2(new SourceCoordinates(sel.Start.Line, 0), newEnd);
					}
					return;
				}

				// With no selection, Tab within the leading whitespace, or any Tab with bShift
				// set, re-indents and writes the new column back to the caret; otherwise a tab
				// character is typed, replacing a single-line selection.
				if (!sel.IsValid)
				{
					var line = _Document.GetEntry(pos.Line).Text;
					if (line == null)
						return;
					var before = IndentUtils.GetLeadingWhitespace(line);
					if (pos.CharOffset <= before.Length || bShift)
					{
						var edit = MakeEditForTabChange(pos.Line, bShift, ref pos.CharOffset, _EditingParametersContainer.GetParameters());
						if (edit != null)
						{
							if (EditFilter?.Matches(null, new[] { edit }) == false)
								return;
							_Document.ResolveCoordinates(null, new[] { edit });
							_Selection.CaretPosition = pos;
							_Selection.Selection = TextRange2.Invalid;
						}
						return;
					}
				}

				ProcessTypedText(aEvent, "\t");
			}
		}
	}
}

/// <summary>
/// Tags an edit with the typed character: any line-break style reports '\n', a one-character text
/// reports that character, and null or longer text reports none. IsActive is always true.
/// </summary>
public class EditRequestor2 : IActivatable, IEditRequestor, ICharacterSource
{
	private readonly char? _Character;
	public bool IsActive => true;
	public char? Character => _Character;
	public EditRequestor2(string text = null)
	{
		if (text == "\n" || text == "\r\n" || text == "\r")
		{
			_Character = '\n';
			return;
		}
		if (text?.Length == 1)
		{
			_Character = text[0];
		}
	}
	/// <summary>
	/// Character-less instance used by DoApplyEdit when no requestor is given.
	/// </summary>
	public static readonly EditRequestor2 Empty = new EditRequestor2(null);
}
