using Dravidor.ObjectSystem;
using ZalmeZa.Editor;
using Keyboard = Dravidor.ObjectSystem.Keyboard;

public static class EditorKeyHandler
{
	/// <summary>
	/// Returns true when the key was consumed. The branch order below decides which action wins for
	/// a modifier combination.
	/// </summary>
	public static bool HandleKeyDown(InputEventArgs.KeyPressEventArgs args, TextDocumentCommands.IEditableDocument doc)
	{
		var selection = doc.Selection;

		// Plain Insert only. Any Shift or Control combination falls to the branches below.
		if (!args.HasModifier(Keyboard.PortableKeyModifiers.Control) && !args.HasModifier(Keyboard.PortableKeyModifiers.Shift) && args.Key == Keyboard.PortableKeyCode.Insert)
		{
			doc.Editing.ToggleOverwriteMode(null);
			return true;
		}
		else if (!args.HasModifier(Keyboard.PortableKeyModifiers.Control) && args.Key == Keyboard.PortableKeyCode.Tab)
		{
			doc.Editing.HandleTab(null, args.HasModifier(Keyboard.PortableKeyModifiers.Shift));
			return true;
		}
		else if (args.HasModifier(Keyboard.PortableKeyModifiers.Shift) && args.Key == Keyboard.PortableKeyCode.Insert)
		{
			doc.Editing.PasteFromClipboard(null);
			return true;
		}
		else if (args.HasModifier(Keyboard.PortableKeyModifiers.Shift) && args.Key == Keyboard.PortableKeyCode.Delete)
		{
			doc.Editing.CopyToClipboard(null, true);
			return true;
		}
		else if (args.HasModifier(Keyboard.PortableKeyModifiers.Control))
		{
			switch (args.Key)
			{
				// B and W, like any unlisted Control key, fall through to the navigation switch
				// below.
				case Keyboard.PortableKeyCode.B:
				case Keyboard.PortableKeyCode.W:
					break;
				case Keyboard.PortableKeyCode.Insert:
				case Keyboard.PortableKeyCode.C:
					doc.Editing.CopyToClipboard(null, false);
					return true;
				case Keyboard.PortableKeyCode.V:
					doc.Editing.PasteFromClipboard(null);
					return true;
				case Keyboard.PortableKeyCode.X:
					doc.Editing.CopyToClipboard(null, true);
					return true;
				case Keyboard.PortableKeyCode.D:
					doc.Editing.DuplicateText(null);
					return true;
				case Keyboard.PortableKeyCode.A:
					doc.Editing.SelectAll(null);
					return true;
				// Z and Y break instead of returning. The second switch then reaches default, so
				// the method returns false after the undo or redo has already run.
				case Keyboard.PortableKeyCode.Z:
					if (args.HasModifier(Keyboard.PortableKeyModifiers.Shift))
						doc.Undo.Redo(null);
					else
						doc.Undo.Undo(null);
					break;
				case Keyboard.PortableKeyCode.Y:
					doc.Undo.Redo(null);
					break;
			}
		}

		// Shift extends the selection for every move below. Control picks the word, scroll or
		// whole-document variant.
		var hasShift = args.HasModifier(Keyboard.PortableKeyModifiers.Shift);
		switch (args.Key)
		{
			case Keyboard.PortableKeyCode.Left:
				if (args.HasModifier(Keyboard.PortableKeyModifiers.Control))
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.PreviousWord, hasShift);
				else
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.Left, hasShift);
				return true;
			case Keyboard.PortableKeyCode.Right:
				if (args.HasModifier(Keyboard.PortableKeyModifiers.Control))
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.NextWord, hasShift);
				else
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.Right, hasShift);
				return true;
			case Keyboard.PortableKeyCode.Up:
				// Ctrl+Up and Ctrl+Down scroll the view by one line instead of moving the caret.
				if (args.HasModifier(Keyboard.PortableKeyModifiers.Control))
					doc.View.ScrollLines(null, -1);
				else
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.Up, hasShift);
				return true;
			case Keyboard.PortableKeyCode.Down:
				if (args.HasModifier(Keyboard.PortableKeyModifiers.Control))
					doc.View.ScrollLines(null, 1);
				else
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.Down, hasShift);
				return true;
			case Keyboard.PortableKeyCode.Home:
				if (args.HasModifier(Keyboard.PortableKeyModifiers.Control))
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.StartOfDocument, hasShift);
				else
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.StartOfLine, hasShift);
				return true;
			case Keyboard.PortableKeyCode.End:
				if (args.HasModifier(Keyboard.PortableKeyModifiers.Control))
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.EndOfDocument, hasShift);
				else
					selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.EndOfLine, hasShift);
				return true;
			case Keyboard.PortableKeyCode.PageUp:
				selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.PreviousPage, hasShift);
				return true;
			case Keyboard.PortableKeyCode.PageDown:
				selection.GoToRelativePosition(null, TextDocumentCommands.RelativePositionType.NextPage, hasShift);
				return true;
			case Keyboard.PortableKeyCode.Delete:
				doc.Editing.DeleteText(null, false);
				return true;
			case Keyboard.PortableKeyCode.Back:
				doc.Editing.DeleteText(null, true);
				return true;
			// Unhandled keys return false so the caller can process them.
			default:
				return false;
		}
	}

	public static bool HasShift(Keyboard.PortableKeyModifiers modifiers)
		=> (modifiers & Keyboard.PortableKeyModifiers.Shift) != 0;
}
