/*
 * Multi-value converter that returns Visible or Collapsed from a StatusReport and a show-as-icon
 * flag, with IsIconPart choosing which of two complementary parts it decides for.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using MeldeTia;

namespace Dravidor.GUI.Portable.Controls.Status
{
	public class StatusGUITypeConverter : IMultiValueConverter
	{
		public bool IsIconPart { get; set; }
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool show = false;
			if (values.Count() == 2 && values[0] is StatusReport status)
			{
				if(values[1] is bool showAsIcon)
				{
					bool isProgress = status.MessageType == StatusReportType.Progress;
					// A progress status with the flag false shows the bar part and hides the icon
					// part; a non-progress status, or the flag true, shows only the icon part. A
					// wrong value count or wrong types give Collapsed.
					if (IsIconPart)
						show = !isProgress || showAsIcon;
					else
						show = isProgress && !showAsIcon;
				}
			}
			return show ? Visibility.Visible : Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
