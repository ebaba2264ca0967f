/*
 * Defines three attached properties, a title plus a width and a height, that content can set for
 * whatever presents it. Each getter and setter reads or writes the value on the given object.
 */
using System;

namespace Dravidor.GUI.Portable.AttachedProperties {
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class ModalContentProperties {
        /// <summary>
        /// Defaults to an empty string, so an unset title reads as an empty string rather than
        /// null.
        /// </summary>
        public static readonly DependencyProperty PresenterTitleProperty = DependencyProperty.RegisterAttached("PresenterTitle", typeof(String), typeof(ModalContentProperties), new PropertyMetadata(String.Empty));
        /// <summary>
        /// Width and height default to NaN, so a reader can use double.IsNaN to tell that no size
        /// was set.
        /// </summary>
        public static readonly DependencyProperty PresenterWidthProperty = DependencyProperty.RegisterAttached("PresenterWidth", typeof(double), typeof(ModalContentProperties), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty PresenterHeightProperty = DependencyProperty.RegisterAttached("PresenterHeight", typeof(double), typeof(ModalContentProperties), new PropertyMetadata(double.NaN));

        public static string GetPresenterTitle(DependencyObject source) {
            return (string)source.GetValue(PresenterTitleProperty);
        }

        public static void SetPresenterTitle(DependencyObject source, string value) {
            source.SetValue(PresenterTitleProperty, value);
        }

        /// <summary>
        /// The cast unboxes the stored double, and GetValue returns the NaN default when nothing
        /// was set.
        /// </summary>
        public static double GetPresenterWidth(DependencyObject source) {
            return (double)source.GetValue(PresenterWidthProperty);
        }

        public static void SetPresenterWidth(DependencyObject source, double value) {
            source.SetValue(PresenterWidthProperty, value);
        }

        public static double GetPresenterHeight(DependencyObject source) {
            return (double)source.GetValue(PresenterHeightProperty);
        }

        public static void SetPresenterHeight(DependencyObject source, double value) {
            source.SetValue(PresenterHeightProperty, value);
        }
    }
}
