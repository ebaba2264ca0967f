/*
 * Roles an element can take in focus handling; None is the default.
 */
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.GUI.Portable.AttachedProperties
{
    public enum AdvancedFocusRole
    {
        None,
        FocusTarget,
        FocusInitiator,
        FocusTargetWithSelectAll
    }
}
