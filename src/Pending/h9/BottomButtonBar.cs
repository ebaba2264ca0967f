// Pending (H9): the type BottomButtonBar (Controls/Basic/BottomButtonBar.xaml.cs, out of the build; H1's area), which
// the dialog models get and the ESP-IDF ones don't use. A partial class with no members, so that it adds nothing to the
// first commit's declaration while that one is compiled. The lead merges it.
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public partial class BottomButtonBar : UserControl
    {
    }
}
