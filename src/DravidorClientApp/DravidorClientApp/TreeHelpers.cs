using System;
using System.Collections.Generic;
using System.Windows;

/// <summary>
///   Helper methods for walking the visual and logical trees and for simple point and color calculations.
/// </summary>
public static class TreeHelpers
{
    /// <summary>
    ///   Calculates the squared distance between the two Points.
    /// </summary>
    /// <param name='first'>The first Point.</param>
    /// <param name='second'>The second Point.</param>
    /// <returns>
    ///   Returns the squared distance.
    ///   <para>Type: <see cref="System.Double" /></para>
    /// </returns>
    public static double DistanceSquared(Point first, Point second) =>
        (first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y);

    /// <summary>
    /// Tests the element itself before its visual parents, and returns null when nothing matches.
    /// GetParent accepts only Visual or Visual3D.
    /// </summary>
    public static T
    FindVisualAncestor<T>(System.Windows.DependencyObject element) where T : class
    {
        for (; element != null; element = System.Windows.Media.VisualTreeHelper.GetParent(element))
        {
            var match = element as T;
            if (match != null)
                return match;
        }

        return default;
    }

    /// <summary>
    /// Same walk over the logical tree, whose parent chain can differ from the visual one.
    /// </summary>
    public static T FindLogicalAncestor<T>(System.Windows.DependencyObject element)
        where T : class
    {
        for (; element != null; element = System.Windows.LogicalTreeHelper.GetParent(element))
        {
            var match = element as T;
            if (match != null)
                return match;
        }

        return default(T);
    }

    /// <summary>
    /// Lazy: the walk happens during enumeration and yields the element itself first.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject>
    GetVisualAncestors(System.Windows.DependencyObject element)
    {
        for (; element != null; element = System.Windows.Media.VisualTreeHelper.GetParent(element))
            yield return element;
    }

    /// <summary>
    ///   Enumerates the element and its logical ancestors.
    /// </summary>
    /// <returns>
    ///   <para>Type: <see cref="System.Collections.Generic.IEnumerable{DependencyObject}" /></para>
    /// </returns>
    /// <param name='element'>
    ///   <para>Type: <see cref="System.Windows.DependencyObject" /></para>
    /// </param>
    public static System.Collections.Generic.IEnumerable<DependencyObject>
    GetLogicalAncestors(System.Windows.DependencyObject element)
    {
        for (; element != null; element = System.Windows.LogicalTreeHelper.GetParent(element))
            yield return element;
    }

    /// <summary>
    /// Depth-first, pre-order search of descendants only. The element itself is never tested, and
    /// the first match in that order wins, not the shallowest.
    /// </summary>
    public static T FindVisualDescendant<T>(System.Windows.DependencyObject element)
        where T : System.Windows.DependencyObject
    {
        if (element == null)
            return default(T);
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element); ++i)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(element, i);
            // A child is tested before its own subtree, so a deep match under an earlier child
            // beats a shallow one under a later child.
            var match = child as T ?? FindVisualDescendant<T>(child);
            if (match != null)
                return match;
        }

        return default(T);
    }

    /// <summary>
    ///   Converts an integer holding a color in the 0xRRGGBB format to an opaque Color.
    /// </summary>
    /// <returns>
    ///   <para>Type: <see cref="System.Windows.Media.Color" /></para>
    /// </returns>
    /// <param name='rgb'>
    ///   <para>Type: <see cref="System.Int32" /></para>
    /// </param>
    public static System.Windows.Media.Color ColorFromRgb(int rgb) =>
        System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte) (rgb >> 16), (byte) (rgb >> 8), (byte) rgb);
}
