/*
 * Action icons, with None at zero and the rest numbered 1 to 4.
 */
using MeldeTia;

namespace GardaTec
{
    [Setting("Common/Actions", 0)]
    public enum CommonActionIcons
    {
        None = 0,
        Favorite,
        Build,
        ViewLog,
        Edit
    }
}
