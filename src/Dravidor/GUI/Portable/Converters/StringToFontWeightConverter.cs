using System;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	/// <summary>
	/// Marks current item in a list with a bold font
	/// </summary>
	public class StringToFontWeightConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Compares string forms, so a null value matches only a null parameter.
			if(value?.ToString() == parameter?.ToString())
				return FontWeights.Bold;
			else
				return FontWeights.Normal;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
