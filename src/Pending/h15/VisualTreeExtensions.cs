// Pending (H15): VisualTreeExtensions from ESPFetcher/pldj-32el.cs (out of the build until AppHost is in); the members
// SmartTextBox, EditableLabel and ExpandableListEditor call.
public static class VisualTreeExtensions
{
    public static T1 FindVisualAncestor<T1>(System.Windows.DependencyObject obj) where T1 : class { for (; obj != null; obj = System.Windows.Media.VisualTreeHelper.GetParent(obj)) { var match = obj as T1; if (match != null) return (T1)match; } return null; }
    public static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> VisualAncestors(System.Windows.DependencyObject obj) { for (; obj != null; obj = System.Windows.Media.VisualTreeHelper.GetParent(obj)) yield return obj; }
    public static double SquaredDistance(System.Windows.Point first, System.Windows.Point second) { return (first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y); }
}
