/*
 * Matches the value's text against the parameter, either exactly, against a '|'-separated list, or
 * inverted, as MatchMode selects. A match maps to Visible and anything else to Collapsed, or to
 * Hidden when OtherwiseHidden is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class StringToVisibilityConverter : IValueConverter
	{
		public StringToVisibilityConverterMode MatchMode { get; set; }

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool isCorrect;
			if (MatchMode == StringToVisibilityConverterMode.List)
			{
				// For example, the list "Open|Closed" shows the element for "Closed" but not for
				// "Close".
				if (parameter is string list)
					isCorrect = ("|" + list + "|").Contains("|" + value?.ToString() + "|");
				else
					isCorrect = value?.ToString() == parameter?.ToString();
			}
			else
				isCorrect = value?.ToString() == parameter?.ToString();

			if (MatchMode == StringToVisibilityConverterMode.Inverted)
				isCorrect = !isCorrect;

			return isCorrect ? Visibility.Visible : (OtherwiseHidden ? Visibility.Hidden : Visibility.Collapsed);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Defaults to false, so non-matching elements collapse.
		/// </summary>
		public bool OtherwiseHidden { get; set; }
	}
}
