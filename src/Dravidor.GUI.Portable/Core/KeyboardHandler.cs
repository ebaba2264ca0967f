/*
 * Converts WPF keyboard input into portable key codes, modifier flags and key chords. Modifiers
 * are read from the live keyboard state, not from the event arguments.
 */
using System.Windows.Input;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.ObjectSystem.Keyboard;

public static class KeyboardMapper
{
	/// <summary>
	/// This is a plain numeric cast, so PortableKeyCode values must line up with WPF Key values.
	/// </summary>
	public static PortableKeyCode ToPortableKeyCode(Key key) => (PortableKeyCode)key;

	public static PortableKeyModifiers GetModifiers(KeyEventArgs ea) => GetCurrentModifiers();

	public static PortableKeyModifiers GetCurrentModifiers()
	{
		var rs = PortableKeyModifiers.None;
		if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			rs |= PortableKeyModifiers.Shift;
		if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
			rs |= PortableKeyModifiers.Alt;
		if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			rs |= PortableKeyModifiers.Control;
		return rs;
	}

	public static InputEventArgs.KeyPressEventArgs ToKeyCombination(KeyEventArgs ea)
	{
		var key = ea.Key;
		var mod = GetModifiers(ea);
		// While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
		if (key == Key.System)
			key = ea.SystemKey;
		return new InputEventArgs.KeyPressEventArgs(ToPortableKeyCode(key), mod);
	}

	public static KeyChord? MapCharacterKey(int vk, int lParam)
	{
		var mod = GetCurrentModifiers();
		if (vk == 27)
			return new KeyChord(mod, PortableKeyCode.Escape);
		// Example: vk 'C' (67) gives Key.A + 2, which is then cast to a portable code.
		if (vk >= 'A' && vk <= 'Z')
			return new KeyChord(mod, (PortableKeyCode)((int)Key.A + (vk - 'A')));
		else 
			return null;
	}
}
