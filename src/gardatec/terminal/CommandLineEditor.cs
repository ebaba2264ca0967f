/*
 * Turns a single-line editor into a command prompt. A preview handler watches input before the
 * editor acts on it. Return, Escape, Up, Down and Tab key presses, and a typed carriage return,
 * become RunCommand events that carry a CommandLineEditorCommand. Those inputs are marked handled,
 * so the editor never inserts or acts on them itself. Any other input passes through unchanged.
 */
using System;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.ObjectSystem.Keyboard;

namespace GardaTec.Terminal
{
	public class CommandLineEditor : AdvancedEditorPresenter
	{
		/// <summary>
		/// There is no editor session. The flags reuse the regular text box colors and hide the
		/// vertical scroll bar, and the body also hides the line number bar and the horizontal
		/// scroll bar.
		/// </summary>
		public CommandLineEditor()
			: base((IEditorSession)null, AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors | AdvancedEditorPresenterFlags.HideVerticalScrollBar)
		{
			ShowLineNumberBar = false;
			HideHorizontalScrollBar = true;
			IsSingleLine = true;
			// A preview subscription lets these keys be taken before the editor's own key
			// handling.
			PreviewPortableKeyboardEvent += CommandLineEditor_PreviewPortableKeyboardEvent;
		}

		public event EventHandler<SpecialCommandEventArgs> RunCommand;

		public class SpecialCommandEventArgs : EventArgs
		{
			public CommandLineEditorCommand Command { get; }

			public SpecialCommandEventArgs(CommandLineEditorCommand command)
			{
				Command = command;
			}
		}

		public enum CommandLineEditorCommand
		{
			Run,
			ClearInput,
			PreviousCommand,
			NextCommand,
			CompleteCommand,
		}

		/// <summary>
		/// Handled is set only inside a matched case, so unlisted keys such as Left or Home keep
		/// their normal editing behavior.
		/// </summary>
		void CommandLineEditor_PreviewPortableKeyboardEvent(object sender, InputEventArgs e)
		{
			if (e is InputEventArgs.KeyPressEventArgs ke)
			{
				switch (ke.Key)
				{
					case PortableKeyCode.Return:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.Run));
						// The key is consumed even when RunCommand has no subscribers.
						e.Handled = true;
						break;
					case PortableKeyCode.Escape:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.ClearInput));
						e.Handled = true;
						break;
					case PortableKeyCode.Up:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.PreviousCommand));
						e.Handled = true;
						break;
					case PortableKeyCode.Down:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.NextCommand));
						e.Handled = true;
						break;
					case PortableKeyCode.Tab:
						RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.CompleteCommand));
						e.Handled = true;
						break;
				}
			}
			else if (e is InputEventArgs.TextInputEventArgs te)
			{
				// A return that arrives as text input instead of a key press also counts as Run.
				if (te.Text == "\r")
				{
					RunCommand?.Invoke(this, new SpecialCommandEventArgs(CommandLineEditorCommand.Run));
					e.Handled = true;
				}
			}
		}
	}
}
