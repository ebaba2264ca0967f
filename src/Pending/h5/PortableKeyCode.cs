// Pending (H5): PortableKeyCode (owner H2). KeyboardHandler casts WPF's Key to it, so the values are WPF Key's.
namespace Dravidor.ObjectSystem.Keyboard
{
	public enum PortableKeyCode
	{
		None = 0, Back = 2, Tab = 3, Return = 6, Escape = 13, Space = 18,
		PageUp = 19, PageDown = 20, End = 21, Home = 22, Left = 23, Up = 24, Right = 25, Down = 26,
		Insert = 31, Delete = 32,
		D0 = 34, D1, D2, D3, D4, D5, D6, D7, D8, D9,
		A = 44, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		NumPad0 = 74, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
		Multiply = 84, Add = 85, Separator = 86, Subtract = 87, Decimal = 88, Divide = 89,
		F1 = 90, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		LeftAlt = 120, RightAlt = 121,
		OemMinus = 143, OemPeriod = 144, OemOpenBrackets = 149, OemPipe = 150, OemCloseBrackets = 151,
	}
}
