/*
 * Applies an attached Binding to the Opacity of every ListBoxItem by giving the ListBox a derived
 * ItemContainerStyle once the ListBox has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	public class AttachedListBoxProperties
	{
		public static readonly DependencyProperty OpacityBindingProperty = DependencyProperty.RegisterAttached("OpacityBinding", typeof(System.Windows.Data.Binding), typeof(ModalContentProperties), new PropertyMetadata(OpacityBindingChanged));

		private static void OpacityBindingChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			// Only ListBox targets react, and the style is built at Loaded rather than here.
			if (obj is ListBox listbox)
			{
				listbox.Loaded += Lb_Loaded;
			}
		}

		public static Binding GetOpacityBinding(DependencyObject source)
		{
			return (Binding)source.GetValue(OpacityBindingProperty);
		}

		public static void SetOpacityBinding(DependencyObject source, Binding value)
		{
			source.SetValue(OpacityBindingProperty, value);
		}

		private static void Lb_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is ListBox listBox)
			{
				// The new style is based on the existing ItemContainerStyle, so the existing
				// setters still apply beneath the added one.
				var style = new Style(typeof(ListBoxItem), listBox.ItemContainerStyle);
				style.Setters.Add(new Setter(UIElement.OpacityProperty, GetOpacityBinding(listBox))); //Apply to each item in listBox
				listBox.ItemContainerStyle = style;
			}
		}
	}
}
