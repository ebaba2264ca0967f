/*
 * Picks a brush for an enum value using the color map from the theme of the host reached through
 * the second binding. The third binding is returned whenever fewer than three values arrive, the
 * enum is null, no host is found, or the lookup fails.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Converters
{
	public class EnumToBrushConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (values.Count() < 3)
				return null;
			if (values[0] == null)
				return values[2];
			// Any exception during lookup is swallowed and the fallback is returned.
			try
			{
				if (values[1] is IHasKind)
				{
					var host = (values[1] as IHasKind)?.Host;
					if (host == null)
						return values[2];
					var colorMap = host.Theme.FindClosestInstanceOrDefault(values[0].GetType());
					// The enum is passed as its integer, so a member with value 2 asks the map for
					// color 2. A missing collection or color gives the fallback.
					return colorMap.Collection?.ColorByValue(System.Convert.ToInt32(values[0])) ?? values[2];
				}
			}
			catch { }
			return values[2];
		}
		public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
