/*
 * Returns true when whether the value is null matches TrueWhenNull. With the defaults, any
 * non-null value gives true.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class ObjectToBoolConverter : IValueConverter
	{
		public bool TrueWhenNull { get; set; }

		public bool TreatEmptyStringAsNull { get; set; }

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if(TreatEmptyStringAsNull)
			{
				// When TreatEmptyStringAsNull is set, an object whose ToString is empty also
				// counts as null.
				if ((value?.ToString()) == "")
					value = null;
			}
			return (value == null) == TrueWhenNull;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
