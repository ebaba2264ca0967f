/*
 * Chooses whether an element gets focus on load, optionally also selecting all of its text.
 */
namespace Dravidor.GUI.Portable.AttachedProperties
{
	public enum AutoFocusMode
	{
		None,
		FocusOnLoad,
		FocusAndSelectAllOnLoad
	}
}
