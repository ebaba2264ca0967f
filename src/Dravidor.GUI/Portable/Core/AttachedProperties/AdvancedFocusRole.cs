/*
 * Lists the roles an element can take in initiator-and-target focus handling.
 */
namespace Dravidor.GUI.Portable.AttachedProperties
{
    public enum AdvancedFocusRole
    {
        None,
        FocusTarget,
        FocusTargetWithSelectAll,
        FocusInitiator,
    }

}
