/*
 * Declares an empty FrameworkElement subclass that adds no members or behavior.
 */
using System.Windows;

public class PlaceholderElement : FrameworkElement
{
}
