/*
 * Value type pairing a key with modifier flags, used to format shortcuts for labels and
 * descriptions and to parse them back from text of the form "Ctrl+Shift+" followed by a key name.
 * Key 0, the default, means no shortcut, and Label and DescriptionSuffix are then null.
 */
using System;
using System.Text;
using Dravidor.ObjectSystem.Keyboard;

public struct KeyChord
{
	public readonly PortableKeyModifiers Modifiers;
	public readonly PortableKeyCode Key;

	public KeyChord(PortableKeyModifiers modifiers, PortableKeyCode key)
	{
		Modifiers = modifiers;
		Key = key;
	}

	public bool HasKey => Key != 0;

	public string Label
	{
		get
		{
			if (!HasKey)
				return null;
			return ToString();
		}
	}

	public string DescriptionSuffix
	{
		get
		{
			if (!HasKey)
				return null;

			StringBuilder builder = new StringBuilder();
			// The modifier symbols are used only when Comparers.ActiveMode is Write; otherwise the
			// words are spelled out. This suffix lists Meta first, whereas ToString puts it last.
			bool useSymbols = Comparers.ActiveMode == AccessMode.Write;
			builder.Append(" (");
			if ((Modifiers & PortableKeyModifiers.Meta) != 0)
				builder.Append(useSymbols ? "⌘+" : "Meta+");
			if ((Modifiers & PortableKeyModifiers.Control) != 0)
				builder.Append(useSymbols ? "⌃+" : "Ctrl+");
			if ((Modifiers & PortableKeyModifiers.Alt) != 0)
				builder.Append(useSymbols ? "⌥+" : "Alt+");
			if ((Modifiers & PortableKeyModifiers.Shift) != 0)
				builder.Append(useSymbols ? "⇧" : "Shift+");
			builder.Append(Key);
			builder.Append(")");
			return builder.ToString();
		}
	}

	/// <summary>
	/// Chords are equal only when both the modifier flags and the key match, and GetHashCode
	/// combines the same two fields, so equal chords hash alike.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (obj is KeyChord other)
			return Modifiers == other.Modifiers && Key == other.Key;
		return false;
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int hash = -859264982;
			hash = hash * -1521134295 + Modifiers.GetHashCode();
			return hash * -1521134295 + Key.GetHashCode();
		}
	}

	/// <summary>
	/// Adds the given modifiers to the existing ones rather than replacing them.
	/// </summary>
	public KeyChord WithModifiers(PortableKeyModifiers modifiers)
	{
		return new KeyChord(Modifiers | modifiers, Key);
	}

	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		if ((Modifiers & PortableKeyModifiers.Control) != 0)
			builder.Append("Ctrl+");
		if ((Modifiers & PortableKeyModifiers.Alt) != 0)
			builder.Append("Alt+");
		if ((Modifiers & PortableKeyModifiers.Shift) != 0)
			builder.Append("Shift+");
		if ((Modifiers & PortableKeyModifiers.Meta) != 0)
			builder.Append("Meta+");
		builder.Append(Key);
		return builder.ToString();
	}

	public static KeyChord Parse(string text)
	{
		if (text == null)
			return default(KeyChord);

		// Every token but the last is a modifier, matched without regard to case after trimming,
		// and unrecognised tokens are ignored. For " ctrl + shift + X" the flags become
		// Control|Shift and "X" goes to the key parser.
		string[] parts = text.Split('+');
		PortableKeyModifiers modifiers = PortableKeyModifiers.None;
		for (int i = 0; i < parts.Length - 1; i++)
		{
			string part = parts[i].Trim();
			if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase))
				modifiers |= PortableKeyModifiers.Control;
			else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
				modifiers |= PortableKeyModifiers.Alt;
			else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
				modifiers |= PortableKeyModifiers.Shift;
			else if (part.Equals("Meta", StringComparison.OrdinalIgnoreCase))
				modifiers |= PortableKeyModifiers.Meta;
		}

		PortableKeyCode? key = EnumParser<PortableKeyCode>.ParseOrNull(parts[parts.Length - 1].Trim());
		// A key that fails to parse yields the default chord, even when modifiers were read.
		if (key.HasValue)
			return new KeyChord(modifiers, key.Value);
		return default(KeyChord);
	}
}
