/*
 * Applies simple arithmetic from the converter parameter to a numeric value. For example, the
 * parameter "*2;-10" turns 50 into 90. Without a string parameter, the value passes through
 * unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class LengthTransformer : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var formula = parameter as string;
			if (formula != null)
			{
				// Any parse or conversion failure discards all steps and returns the original
				// value.
				try
				{
					double rval = System.Convert.ToDouble(value);
					// Steps are separated by ';' and applied left to right. Each step is an
					// operator followed by an invariant-culture number, and a step starting with
					// any other character is ignored.
					foreach (var x in formula.Split(';'))
					{
						if (x.StartsWith("-"))
							rval -= double.Parse(x.Substring(1), System.Globalization.CultureInfo.InvariantCulture);
						if (x.StartsWith("+"))
							rval += double.Parse(x.Substring(1), System.Globalization.CultureInfo.InvariantCulture);
						if (x.StartsWith("*"))
							rval *= double.Parse(x.Substring(1), System.Globalization.CultureInfo.InvariantCulture);
						if (x.StartsWith("/"))
							rval /= double.Parse(x.Substring(1), System.Globalization.CultureInfo.InvariantCulture);
					}
					return rval;
				}
				catch { }
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
