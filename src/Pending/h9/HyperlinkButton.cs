// Pending (H9): minimal version of HyperlinkButton (GUI/Controls/Basic/FavoriteItemButton.cs, out of the build): a
// button drawn as a link; the lead merges it.
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class HyperlinkButton : Button
	{
		public HyperlinkButton()
		{
			Cursor = Cursors.Hand;
		}
	}
}
