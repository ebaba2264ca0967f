/*
 * Contract with one method that moves focus to an element from code.
 */
namespace Dravidor.GUI.Portable.AttachedProperties
{
    public interface IElementWithFocusHook
    {
        void FocusProgrammatically();
    }
}
