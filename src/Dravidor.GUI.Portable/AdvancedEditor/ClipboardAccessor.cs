using System;
using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	// The system clipboard's text as a control sees it: the clipboard is used on the control's (UI) thread, and a
	// clipboard held by another program reads as null and ignores writes. As INamed2 it is the editor's clipboard.
	public class ClipboardAccessor : INamed2
	{
		readonly DependencyObject _Owner;

		public ClipboardAccessor(DependencyObject owner)
		{
			_Owner = owner;
		}

		public string ClipboardText
		{
			// Invoke runs on the owner's thread and blocks the calling thread until done.
			get => _Owner.Dispatcher.Invoke(() =>
			{
				try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
				catch { return null; }
			});
			set => _Owner.Dispatcher.Invoke(() =>
			{
				// Null is written as an empty string, since Clipboard.SetText rejects null.
				try { Clipboard.SetText(value ?? ""); }
				catch { }
			});
		}

		string INamed2.Text
		{
			get => ClipboardText;
			set => ClipboardText = value;
		}
	}
}
