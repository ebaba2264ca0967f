/*
 * Event arguments for keyboard input: key press, key release and text entry, nested under a base
 * whose Handled flag lets a handler mark the event as consumed.
 */
using System;
using Dravidor.ObjectSystem.Keyboard;

public abstract class InputEventArgs : EventArgs
{
	public bool Handled { get; set; }

	public class KeyPressEventArgs : InputEventArgs
	{
		public readonly PortableKeyCode Key;
		public readonly PortableKeyModifiers Modifiers;

		public KeyChord ToKeyChord()
		{
			return new KeyChord(Modifiers, Key);
		}

		public KeyPressEventArgs(PortableKeyCode key, PortableKeyModifiers modifiers)
		{
			Key = key;
			Modifiers = modifiers;
		}

		/// <summary>
		/// True when any bit of the given mask is set, so a combined mask such as Control|Shift
		/// matches if either one is held.
		/// </summary>
		public bool HasModifier(PortableKeyModifiers modifier)
		{
			return (Modifiers & modifier) != 0;
		}
	}

	public class KeyReleaseEventArgs : InputEventArgs
	{
		public readonly PortableKeyCode Key;
		public readonly PortableKeyModifiers Modifiers;

		public KeyReleaseEventArgs(PortableKeyCode key, PortableKeyModifiers modifiers)
		{
			Key = key;
			Modifiers = modifiers;
		}
	}

	public class TextInputEventArgs : InputEventArgs
	{
		public readonly string Text;

		public TextInputEventArgs(string text)
		{
			Text = text;
		}
	}
}
