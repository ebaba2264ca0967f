/*
 * Shows an element when whether the value is null matches VisibleWhenNull. Any non-null value,
 * even false or an empty string, counts as present. Otherwise the element is Collapsed, or Hidden
 * when CollapsedOtherwise is false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class ObjectToVisibilityConverter : IValueConverter
	{
		public bool VisibleWhenNull { get; set; }

		public bool CollapsedOtherwise { get; set; } = true;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if((value == null) == VisibleWhenNull)
				return Visibility.Visible;
			return CollapsedOtherwise ? Visibility.Collapsed : Visibility.Hidden;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
