/*
 * Carries keyboard event data: a base event-args type holding a text position, fixed modifier
 * flags and a settable handled flag, with three nested subclasses that add either a key action
 * kind plus repeat flag, nothing more, or an integer key code. Each subclass passes position and
 * modifiers up through the base constructor.
 */
using System;
using Dravidor.ObjectSystem.Keyboard;

public class KeyboardEventArgs : EventArgs
{
	public TextPosition2 Position;
	private bool _Handled;

	public bool Handled
	{
		get { return _Handled; }
		set { _Handled = value; }
	}

	/// <summary>
	/// Readonly and set only in the constructor, so ModifierFlags reads the same value for the life
	/// of the event.
	/// </summary>
	private readonly PortableKeyModifiers _Modifiers;

	public PortableKeyModifiers Modifiers
	{
		get { return _Modifiers; }
	}

	public KeyboardEventArgs(TextPosition2 position, PortableKeyModifiers modifiers)
	{
		this.Position = position;
		this._Modifiers = modifiers;
	}

	/// <summary>
	/// Converts <see cref="PortableKeyModifiers"/> to PuTTY's keyboard modifier index for function keys
	/// </summary>
	public int ModifierFlags
	{
		get
		{
			// Each modifier sets its own bit, so Shift plus Control gives 4 | 16 = 20 and no
			// modifiers gives 0.
			int v = 0;
			if ((Modifiers & PortableKeyModifiers.Shift) != 0)
				v |= 4;
			if ((Modifiers & PortableKeyModifiers.Alt) != 0)
				v |= 8;
			if ((Modifiers & PortableKeyModifiers.Control) != 0)
				v |= 16;
			return v;
		}
	}

	public class KeyActionEventArgs : KeyboardEventArgs
	{
		public KeyAction Kind;
		public readonly bool IsRepeat;

		public KeyActionEventArgs(TextPosition2 position, KeyAction kind, PortableKeyModifiers modifiers, bool isRepeat)
			: base(position, modifiers)
		{
			Kind = kind;
			IsRepeat = isRepeat;
		}
	}

	public class BasicKeyEventArgs : KeyboardEventArgs
	{
		public BasicKeyEventArgs(TextPosition2 position, PortableKeyModifiers modifiers)
			: base(position, modifiers)
		{
		}
	}

	public class KeyCodeEventArgs : KeyboardEventArgs
	{
		private readonly int _KeyCode;

		public int KeyCode
		{
			get { return _KeyCode; }
		}

		public KeyCodeEventArgs(TextPosition2 position, PortableKeyModifiers modifiers, int keyCode)
			: base(position, modifiers)
		{
			_KeyCode = keyCode;
		}
	}

	public enum KeyAction
	{
		None = 0,
		Pressed = 1,
		Released = 2,
		Repeated = 3,
	}
}
