// Pending: the member of VisualTreeExtensions (src/ESPFetcher/pldj-32el.cs, which waits for AppHost) that DropDownButton uses.
// Delete this file when pldj-32el.cs is in the build.
public static class VisualTreeExtensions
{
    public static T1 FindLogicalAncestor<T1>(System.Windows.DependencyObject obj) where T1 : class { for (; obj != null; obj = System.Windows.LogicalTreeHelper.GetParent(obj)) { var match = obj as T1; if (match != null) return (T1)match; } return null; }
}
