/*
 * Declares the editor's command surface. IEditableDocument exposes undo, selection, view and
 * editing command groups as properties, and each group interface points back to it through
 * TypeReference. Every method takes an IMessageSender context as its first argument. Attributes
 * attach labels, toolbar or context-menu paths, and fixed argument values to the commands.
 */
using Dravidor.ObjectSystem;

namespace ZalmeZa.Editor
{
	public static class TextDocumentCommands
	{
		/// <summary>
		/// The Copy, Cut and Paste context menu paths append to this name, so Copy's path becomes
		/// "Editor/Copy"; renaming it moves all three entries.
		/// </summary>
		public const string EditorContextMenuName = "Editor";

		[PropertyName("Editor", Description = "_Edit")]
		public interface IEditableDocument : ISystematicCommandTarget
		{
			IUndoManager Undo { get; }
			ISelectionCommands Selection { get; }
			IDocumentViewCommands View { get; }
			IEditingCommands Editing { get; }
		}

		[TypeReference(typeof(IEditableDocument), null)]
		public interface ISelectionCommands : ISystematicCommandTarget
		{
			[VisibleCommand(ConsumesShift = true)]
			void GoToRelativePosition(IMessageSender context, RelativePositionType direction, bool isExtending);

			[Reserved]
			void GoToVisualPosition(IMessageSender context, EditPosition position, MatchMode modifier, bool isMove, bool isSelectionMode);

			void SelectCurrentWord(IMessageSender context);

			[Reserved]
			void SelectCurrentWordEx(IMessageSender context, EditPosition position, bool doubleClicked);
		}

		/// <summary>
		/// Twelve directions, with Left as 0 and NextWord as 11.
		/// </summary>
		public enum RelativePositionType { Left, Right, Up, Down, StartOfLine, EndOfLine, StartOfDocument, EndOfDocument, PreviousPage, NextPage, PreviousWord, NextWord }

		[TypeReference(typeof(IEditableDocument), null)]
		public interface IDocumentViewCommands : ISystematicCommandTarget
		{
			/// <summary>
			/// The two attributes pair ScrollLines with the fixed delta values -1 and 1 and give no
			/// label.
			/// </summary>
			[ConstValue(null, -1)]
			[StateValue(null, 1)]
			void ScrollLines(IMessageSender context, int delta);
		}

		[TypeReference(typeof(IEditableDocument), null)]
		public interface IUndoManager : ISystematicCommandTargetWithStatus
		{
			/// <summary>
			/// CommandStatusPropertyName uses nameof, so renaming CanUndo or CanRedo keeps these
			/// links in step with the Strength properties below.
			/// </summary>
			[VisibleCommand("_Undo", ToolbarItemPath = "Undo", CommandStatusPropertyName = nameof(CanUndo))]
			void Undo(IMessageSender context);

			[VisibleCommand("_Redo", ToolbarItemPath = "Redo", CommandStatusPropertyName = nameof(CanRedo))]
			void Redo(IMessageSender context);

			Strength CanUndo { get; }
			Strength CanRedo { get; }
		}

		[TypeReference(typeof(IEditableDocument), null)]
		public interface IEditingCommands : ISystematicCommandTarget
		{
			bool IsOverwriteMode { get; }

			/// <summary>
			/// The labels "Delete" and "Backspace" map to isHiddenAlternative false and true, and
			/// both are hidden from menus.
			/// </summary>
			[ConstValue(
				"Delete",
				false,
				HideFromMenu = true)]
			[StateValue(
				"Backspace",
				true,
				HideFromMenu = true)]
			void DeleteText(IMessageSender context, bool isHiddenAlternative);

			void ProcessTypedText(IMessageSender context, string text);

			/// <summary>
			/// Copy is bound to removeSource false and Cut to true, so one method serves both, and
			/// each has its own context menu path.
			/// </summary>
			[ConstValue("Copy", false, ContextMenuPath = EditorContextMenuName + "/Copy")]
			[StateValue("Cut", true, ContextMenuPath = EditorContextMenuName + "/Cut")]
			void CopyToClipboard(IMessageSender context, bool removeSource);

			[VisibleCommand("Paste", ContextMenuPath = EditorContextMenuName + "/Paste")]
			void PasteFromClipboard(IMessageSender context);

			[VisibleCommand("Duplicate")]
			void DuplicateText(IMessageSender context);

			[VisibleCommand("Select All")]
			void SelectAll(IMessageSender context);

			[VisibleCommand("Toggle Overwrite Mode")]
			void ToggleOverwriteMode(IMessageSender context);

			[VisibleCommand(ConsumesShift = true)]
			void HandleTab(IMessageSender context, bool isReverse);
		}
	}
}
