/*
 * Holds a font setting and a maximum popup height that defaults to 200.
 */
using Dravidor.GUI.Portable.Theming;

namespace GardaTec.Suggestions
{
	[ClassCommand("Code Suggestions")]
	public class CodeSuggestionPopupTheme
	{
		public PortableFontSpecifier Font;
		public int MaxHeight = 200;
	}
}
