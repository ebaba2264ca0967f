/*
 * Defines terminal settings and colour data: a settings holder with an array of named
 * environments, a palette of normal and bright colour arrays with a built-in eight-entry default,
 * and an ARGB colour value that formats itself as a hex RGB string.
 */
namespace ZalmeZa
{
	namespace Terminal
	{
		public class CommonTerminalSettings
		{
			public ZalmeZa.Commands.NamedEnvironment[] Environments;
		}

		public class TerminalColors
		{
			public TerminalColor[] Normal;
			public TerminalColor[] Bright;

			public TerminalColors Clone()
			{
				// Both arrays must be non-null, since Clone is called on each; because
				// TerminalColor is a struct, the copied arrays hold independent values, so editing
				// an entry of the clone leaves this palette unchanged.
				return new TerminalColors() { Bright = (TerminalColor[])Bright.Clone(), Normal = (TerminalColor[])Normal.Clone() };
			}

			/// <summary>
			/// Each bright entry lifts the matching normal one: channels at 0 become 0x55 and
			/// channels at 0xBB become 0xFF, so entry 1 goes from #BB0000 to #FF5555.
			/// </summary>
			public static readonly TerminalColors PuTTY = new TerminalColors()
			{
				Normal = new[] { TerminalColor.FromArgb(0, 0, 0), TerminalColor.FromArgb(0xBB, 0, 0), TerminalColor.FromArgb(0, 0xBB, 0), TerminalColor.FromArgb(0xBB, 0xBB, 0), TerminalColor.FromArgb(0, 0, 0xBB), TerminalColor.FromArgb(0xBB, 0, 0xBB), TerminalColor.FromArgb(0, 0xBB, 0xBB), TerminalColor.FromArgb(0xBB, 0xBB, 0xBB) },
				Bright = new[] { TerminalColor.FromArgb(0x55, 0x55, 0x55), TerminalColor.FromArgb(0xFF, 0x55, 0x55), TerminalColor.FromArgb(0x55, 0xFF, 0x55), TerminalColor.FromArgb(0xFF, 0xFF, 0x55), TerminalColor.FromArgb(0x55, 0x55, 0xFF), TerminalColor.FromArgb(0xFF, 0x55, 0xFF), TerminalColor.FromArgb(0x55, 0xFF, 0xFF), TerminalColor.FromArgb(0xFF, 0xFF, 0xFF) },
			};
		}
		public struct TerminalColor
		{
			public byte Alpha;
			public byte Red;
			public byte Green;
			public byte Blue;

			public TerminalColor(byte alpha, byte red, byte green, byte blue)
			{
				Alpha = alpha;
				Red = red;
				Green = green;
				Blue = blue;
			}

			public static TerminalColor FromArgb(byte alpha, byte red, byte green, byte blue)
			{
				return new TerminalColor(alpha, red, green, blue);
			}

			public static TerminalColor FromArgb(byte red, byte green, byte blue)
			{
				return new TerminalColor(255, red, green, blue);
			}

			public override string ToString()
			{
				// Alpha is left out, so an opaque and a fully transparent colour with channels 0,
				// 0xBB, 0 both print #00BB00.
				return string.Format("#{0:X2}{1:X2}{2:X2}", Red, Green, Blue);
			}
		}
	}
}
