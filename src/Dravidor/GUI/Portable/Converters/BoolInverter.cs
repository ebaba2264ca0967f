/*
 * Negates a bool for a binding in both directions, so a two-way binding can show and write back
 * the opposite of a flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class BoolInverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if(value is bool)
			{
				bool val = (bool)value;
				return !val;
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Negation undoes itself, so writing back reuses Convert.
			return Convert(value, targetType, parameter, culture);
		}
	}
}
