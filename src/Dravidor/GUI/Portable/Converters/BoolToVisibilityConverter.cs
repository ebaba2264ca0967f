/*
 * Maps a bool to a Visibility: Visible when the value equals VisibleWhenTrue, otherwise Collapsed,
 * or Hidden when CollapsedOtherwise is false; converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class BoolToVisibilityConverter : IValueConverter
	{
		/// <summary>
		/// Defaults to false, so unless it is set, a false value is the one that shows.
		/// </summary>
		public bool VisibleWhenTrue { get; set; }

		public bool CollapsedOtherwise { get; set; } = true;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool isCorrect;
			// A null or non-bool value never counts as a match, so it always yields the
			// non-visible state.
			if (value is bool)
				isCorrect = (bool)value == VisibleWhenTrue;
			else
				isCorrect = false;

			return isCorrect ? Visibility.Visible : (CollapsedOtherwise ? Visibility.Collapsed : Visibility.Hidden);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
