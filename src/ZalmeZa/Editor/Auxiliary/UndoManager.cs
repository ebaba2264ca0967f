/*
 * Keeps undo and redo stacks of edit records for an editor host, filling the undo stack from the
 * host's StateChanged events and replaying records back through the host. A restore-state event
 * that Undo or Redo did not cause clears the redo stack, then either merges into the last record
 * or pushes a new one. Events raised during this manager's own replays only move the current state
 * number. Undo pops a record, applies its reverse edits from last to first and moves it to the
 * redo stack, and Redo does the opposite in forward order. A saved state number, compared with the
 * current one, lets state references report edits made since and undo back to that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.ObjectSystem;
using ZalmeZa.Editor.Coordinates;
using static ZalmeZa.Editor.TextDocumentCommands;

namespace ZalmeZa.Editor.Auxiliary
{
	public class UndoManager : IUndoManager, ISystematicCommandTargetWithStatus
	{
		private readonly IEditorHost _InnerDocument;
		private readonly IEnumSink<FontStyle2> _Logger;
		private readonly ConfirmationProvider _Interactivity;
		/// <summary>
		/// The last element is the most recent record, and the list is trimmed from the front once
		/// it exceeds MaximumUndoRecordCount.
		/// </summary>
		private List<EditRecord> _UndoStack = new List<EditRecord>();
		public const int MaximumUndoRecordCount = 1000;
		private List<EditRecord> _RedoStack = new List<EditRecord>();
		/// <summary>
		/// Goes up for each new record and each event raised during a redo, and down for each event
		/// raised during an undo, so it can be compared with _SavedStateNumber.
		/// </summary>
		private int _CurrentStateNumber;
		/// <summary>
		/// Starts at -1 so it differs from the starting current number 0.
		/// </summary>
		private int _SavedStateNumber = -1;
		public UndoManager(IEditorHost innerDocument, IEnumSink<FontStyle2> logger, ConfirmationProvider interactivity)
		{
			_InnerDocument = innerDocument;
			_Logger = logger;
			// Every StateChanged event raised from here on feeds the stacks through the handler
			// below.
			_InnerDocument.StateChanged += _InnerDocument_ProcessAdvancedEditEvent;
			_Interactivity = interactivity;
		}

		public bool IsReadOnly { get; internal set; }

		private void _InnerDocument_ProcessAdvancedEditEvent(object sender, DocumentEventArgs e)
		{
			// A save event while the host is not enabled marks the current state number as the
			// saved one.
			if (e is SaveStateEventArgs && !_InnerDocument.IsEnabled)
				_SavedStateNumber = _CurrentStateNumber;
			if (!(e is RestoreStateEventArgs))
				return;
			// Undo and Redo pass an UndoRelatedGroupRequestor to Subscribe, and it shows up here
			// as the payload's Document, which is how replayed edits are told apart from fresh
			// ones.
			var group = (e.Payload?.Document as UndoRelatedGroupRequestor);
			if (group != null)
			{
				if (group.IsUndoing)
				{
					// Captures the host state before the undo so that a later redo of this record
					// can use it as RestoredState.
					group.Record.StateBeforeUndoing = e.Payload.State;
					_CurrentStateNumber--;
				}
				else
					_CurrentStateNumber++;
				return;
			}
			// A fresh edit makes the redo history unreachable.
			_RedoStack.Clear();
			// No merge happens while sitting exactly on the saved state, so the first edit after a
			// save always starts a new record.
			if (_CurrentStateNumber != _SavedStateNumber && (_UndoStack.LastOrDefault()?.TryMergeWith(e.Payload.Matches, _Logger) ?? false))
				return;
			var rec = new EditRecord(e.Payload);
			DoAddUndoRecord(rec);
			_CurrentStateNumber++;
		}

		private void DoAddUndoRecord(EditRecord rec)
		{
			_UndoStack.Add(rec);
			// For example, at 1001 records RemoveRange(0, 1) drops only the oldest.
			if (_UndoStack.Count > MaximumUndoRecordCount)
				_UndoStack.RemoveRange(0, _UndoStack.Count - MaximumUndoRecordCount);
			// Status is announced only when the stack goes from empty to one record.
			if (_UndoStack.Count == 1)
				CommandStatusChanged?.Invoke(this, null, null);

		}

		public Strength CanUndo
		{
			get
			{
				if (IsReadOnly || _UndoStack.Count <= 0)
					return Strength.Normal;
				return Strength.None;
			}
		}

		public Strength CanRedo
		{
			get
			{
				if (IsReadOnly || _RedoStack.Count <= 0)
					return Strength.Normal;
				return Strength.None;
			}
		}

		enum UndoOperation
		{
			Undo,
			Redo
		}

		public void Redo(IMessageSender controller)
		{
			if (IsReadOnly)
				return;
			if (_RedoStack.Count <= 0)
				return;
			var group = _RedoStack.Last();
			if (!_InnerDocument.IsEnabled)
				_SavedStateNumber = _CurrentStateNumber;
			_RedoStack.RemoveRange(_RedoStack.Count - 1, 1);
			// The flag is true when this redo lands on the saved number, e.g. current 3 and saved
			// 4. Events raised inside the using block reach the handler as replay events and move
			// the current number.
			using (_InnerDocument.Subscribe(new UndoRelatedGroupRequestor(_SavedStateNumber == _CurrentStateNumber + 1, group, UndoOperation.Redo), "(redo)", true))
			{
				for (int i = 0; i < group.RecordedEdits.Length; i++)
				{
					var edit = group.RecordedEdits[i].ToEditRequest();
					// A positive distance (saved minus current) means the saved state lies ahead,
					// so a redo heads toward it.
					_InnerDocument.ResolveCoordinates(new UndoEditRequestor(group, i, true, _SavedStateNumber - _CurrentStateNumber), new[] { edit });
				}
			}
			_UndoStack.Add(group);
			CommandStatusChanged?.Invoke(this, null, null);
		}

		public void Undo(IMessageSender controller)
		{
			if (IsReadOnly)
				return;
			if (_UndoStack.Count <= 0)
				return;
			var group = _UndoStack.Last();
			// The record's access policy may veto the undo. Once it allows it, the checkpoint is
			// cleared so later undos of this record do not ask again.
			if (group.Checkpoint?.IsAllowed(_Interactivity) == false)
				return;
			group.Checkpoint = null;
			_UndoStack.RemoveRange(_UndoStack.Count - 1, 1);
			if (!_InnerDocument.IsEnabled)
				_SavedStateNumber = _CurrentStateNumber;
			_RedoStack.Add(group);
			using (_InnerDocument.Subscribe(new UndoRelatedGroupRequestor(_SavedStateNumber == _CurrentStateNumber - 1, group, UndoOperation.Undo), "(undo)", true))
			{
				// Going backward means each reverse edit meets coordinates that match the text
				// once the later edits of the group have already been undone.
				for (int i = group.RecordedEdits.Length - 1; i >= 0; i--)
				{
					var edit = group.RecordedEdits[i].MakeReverseEdit();
					_InnerDocument.ResolveCoordinates(new UndoEditRequestor(group, i, false, _SavedStateNumber - _CurrentStateNumber), new[] { edit });
				}
			}
			CommandStatusChanged?.Invoke(this, null, null);
		}

		/// <summary>
		/// Marks the edits of one Undo or Redo and picks the host state to restore: StartingState
		/// when undoing, StateBeforeUndoing when redoing.
		/// </summary>
		private class UndoRelatedGroupRequestor : IRestorable, IRelatedGroupRequestor, IStateRestorable
		{
			public bool IsUndoing { get; }
			public bool IsRestoringSavedState { get; }
			public EditState RestoredState { get; }
			public readonly EditRecord Record;

			public UndoRelatedGroupRequestor(bool restoringSavedState, EditRecord record, UndoOperation op)
			{
				IsRestoringSavedState = restoringSavedState;
				IsUndoing = (op == UndoOperation.Undo);
				Record = record;
				RestoredState = IsUndoing ? record.StartingState : record.StateBeforeUndoing;
			}
		}

		private class UndoEditRequestor : EditRequestor, IEditRequestor, ILineEditListener
		{
			private EditRecord _Edit;
			private int _Index;
			private readonly bool _IsRedo;
			private bool _GoingTowardsSavedState;

			public UndoEditRequestor(EditRecord edit, int index, bool redo, int relativeDistanceFromSaveState)
			{
				_Edit = edit;
				_Index = index;
				_IsRedo = redo;
				if (redo)
					_GoingTowardsSavedState = (relativeDistanceFromSaveState > 0);
				else
					_GoingTowardsSavedState = (relativeDistanceFromSaveState < 0);
			}

			/// <summary>
			/// Undo restores the saved End line states, while redo copies the host's current End
			/// anchors into the record. Start is restored when moving toward the saved state and
			/// recaptured otherwise. The array element is changed in place because it is indexed
			/// directly.
			/// </summary>
			public Overrides OnLinesEdited(EditTranslation edit)
			{
				Overrides res = new Overrides();
				if (!_IsRedo)
					res.End = _Edit.RecordedEdits[_Index].SavedLineStates.End;
				else
					_Edit.RecordedEdits[_Index].SavedLineStates.End = edit.Anchors.End;
				if (_GoingTowardsSavedState)
					res.Start = _Edit.RecordedEdits[_Index].SavedLineStates.Start;
				else
					_Edit.RecordedEdits[_Index].SavedLineStates.Start = edit.Anchors.Start;
				return res;
			}
		}

		class EditRecord
		{
			public RecordedEdit[] RecordedEdits;
			public readonly string Name;
			public readonly EditState StartingState;
			public EditState StateBeforeUndoing;

			public IAccessPolicy Checkpoint { get; set; }
			public EditRecord(MatchSource group)
			{
				RecordedEdits = group.Matches.ArraySelect(a => new RecordedEdit(a));
				Name = group.SearchText;
				StartingState = group.State;
                // Taken from the document's access policy, if it has one, and checked by Undo.
                Checkpoint = (group?.Document as IAccessHolder)?.Policy;
			}

			/// <summary>
			/// Merges only when both sides hold a single edit, the record has no checkpoint, the
			/// types match and are not None, and the new text is not a line break. The two edits
			/// must also touch at either end.
			/// </summary>
			public bool TryMergeWith(IEnumerable<EditTranslation> newRecs, IEnumSink<FontStyle2> logger)
			{
				if (RecordedEdits.Length != 1)
					return false;
				if (newRecs.Count() != 1)
					return false;

				if (Checkpoint != null)
					return false;

				var edit = RecordedEdits[0];
				var newEdit = new RecordedEdit(newRecs.First());
				logger?.Report(FontStyle2.Strike, $"Merging undo records: {edit} + {newEdit}");
				if (edit.Type == MergeableType.None)
					return false;
				if (edit.Type != newEdit.Type)
					return false;
				if (StringTools.IsLineBreak(newEdit.NewText))
					return false;
				// Right merge: typing 'a' at (1,5) ends at (1,6), so a next insertion starting at
				// (1,6) extends the same record.
				if (newEdit.Range.Start == edit.EndCoordinates)
				{
					RecordedEdits[0] = RecordedEdit.Combine(edit, newEdit, true);
					logger?.Report(FontStyle2.Strike, $"Right-merged to {RecordedEdits[0]}");
					return true;
				}
				// Left merge: the new edit ends where the old one starts, as in deleting backward.
				if (newEdit.Range.End == edit.Range.Start)
				{
					RecordedEdits[0] = RecordedEdit.Combine(newEdit, edit, false);
					logger?.Report(FontStyle2.Strike, $"Left-merged to {RecordedEdits[0]}");
					return true;
				}
				return false;
			}

			public enum MergeableType
			{
				None,
				Insertion,
				Deletion
			}

			public struct RecordedEdit
			{
				public TextRange2 Range;
				public string OldText;
				public string NewText;
				public Overrides SavedLineStates;

				public RecordedEdit(TextRange2 range, string oldText, string newText, Overrides savedStates)
				{
					Range = range;
					OldText = oldText;
					NewText = newText;
					SavedLineStates = savedStates;
				}
				
				public RecordedEdit(EditTranslation rec) : this(rec.OldRange, rec.Replacement, rec.Edit.NewText, rec.Anchors)
				{
				}

				public SourceCoordinates EndCoordinates
				{
					// The position reached after the inserted NewText, starting from Range.Start.
					get { return SpanBoundaries.AdvancePosition(Range.Start, NewText); }
				}

				public MergeableType Type
				{
					get
					{
						// Both texts empty counts as an insertion.
						if (!string.IsNullOrEmpty(OldText))
						{
							if (!string.IsNullOrEmpty(NewText))
								return MergeableType.None;
							return MergeableType.Deletion;
						}
						return MergeableType.Insertion;
					}
				}

				public TextEdit2 ToEditRequest()
				{
					return new TextEdit2(Range, NewText, ComparisonKind.Less);
				}

				public override string ToString()
				{
					return $"({Range}): '{TextEdit2.Escape(OldText)}' => '{TextEdit2.Escape(NewText)}'";
				}

				public static RecordedEdit Combine(RecordedEdit first, RecordedEdit second, bool sequential)
				{
					// Moves the second range so it starts at the end of the first.
					var newRange = second.Range.MoveTo(first.Range.End);
					var newLines = sequential ? first.SavedLineStates : second.SavedLineStates;
					var sm = sequential ? second : first;
					// Line bits are rebuilt only when both sides have overrides and the edit
					// chosen as sm spans more than one line. Otherwise the overrides of one side
					// are kept.
					if (newLines.HasOverride && sm.Range.End.Line > sm.Range.Start.Line && sm.SavedLineStates.HasOverride)
					{
						if (sequential)
						{
							// The second edit's first line is the first edit's last line, so its
							// leading bit is skipped and not counted twice.
							newLines = new Overrides(new BitSetStruct(SequenceHelpers.Concat(new IEnumerable<bool>[] { first.SavedLineStates.Start?.EnumerateBits(), second.SavedLineStates.Start?.EnumerateBits()?.Skip(1) })), new BitSetStruct(SequenceHelpers.Concat(new IEnumerable<bool>[] { first.SavedLineStates.End?.EnumerateBits(), second.SavedLineStates.End?.EnumerateBits()?.Skip(1) })));
						}
						else
						{
							// Here the first's last bit is dropped, and all of the second's bits
							// follow.
							newLines = new Overrides(new BitSetStruct(SequenceHelpers.Concat(new IEnumerable<bool>[] { first.SavedLineStates.Start?.EnumerateBits()?.Take((first.SavedLineStates.Start?.Length ?? 1) - 1), second.SavedLineStates.Start?.EnumerateBits() })), new BitSetStruct(SequenceHelpers.Concat(new IEnumerable<bool>[] { first.SavedLineStates.End?.EnumerateBits()?.Take((first.SavedLineStates.End?.Length ?? 1) - 1), second.SavedLineStates.End?.EnumerateBits() })));
						}
					}
					// Spans from the first edit's start to the moved second range's end, with both
					// texts joined in order.
					return new RecordedEdit(new TextRange2(first.Range.Start, newRange.End), first.OldText + second.OldText, first.NewText + second.NewText, newLines);
				}

				public TextEdit2 MakeReverseEdit()
				{
					// Replaces the span the new text covers with the old text.
					return new TextEdit2(new TextRange2(Range.Start, EndCoordinates), OldText, ComparisonKind.Less);
				}
			}
		}

		/// <summary>
		/// Holds a snapshot of the state number and reads the manager's live counter.
		/// </summary>
		private class UndoStateReference : IUndoState
		{
			private UndoManager _UndoManager;
			private int _SavedStateNumber;

			public UndoStateReference(UndoManager manager, int savedStateNumber)
			{
				_UndoManager = manager;
				_SavedStateNumber = savedStateNumber;
			}

			public void RevertToState()
			{
				// Keeps undoing until the current number is at or below the snapshot. If an Undo
				// leaves the distance unchanged, for example with an empty stack, read-only mode
				// or a veto, it throws instead of looping forever.
				for (; ; )
				{
					if (_UndoManager._CurrentStateNumber <= _SavedStateNumber)
						break;
					var distanceBefore = Math.Abs(_UndoManager._CurrentStateNumber - _SavedStateNumber);
					_UndoManager.Undo(null);
					if (Math.Abs(_UndoManager._CurrentStateNumber - _SavedStateNumber) >= distanceBefore)
						throw new Exception("Internal error. Attempting to revert to a saved state increased the distance to it.");
				}
			}

			public bool HasEditsSince
			{
				get
				{
					// Only counts forward, so after undoing past the snapshot this reports false.
					return _UndoManager._CurrentStateNumber > _SavedStateNumber;
				}
			}

			public override string ToString()
			{
				return $"#{_SavedStateNumber}";
			}
		}

		public event Notifier<ISystematicCommandTargetWithStatus> CommandStatusChanged;

		public IUndoState CreateCurrentStateReference()
		{
			return new UndoStateReference(this, _CurrentStateNumber);
		}
	}
}
