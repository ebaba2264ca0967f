using MeldeTia.Tools;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	/// <summary>
	/// Converter to select the specified object based on the bool expression. 
	/// Takes 3 arguments:
	/// * predicate
	/// * object to be used when the predicate is 'true'
	/// * object to be used when the predicate is 'false'
	/// </summary>
	public class ConditionalObjectSelector : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Single-value form: the parameter holds "trueValue;falseValue", parsed into the
			// target type. Only double, int and TextDecorationCollection are handled; any other
			// target type gets null.
			if (values.Count() == 1)
			{
				if(parameter is string str)
				{
					var tokens = str.Split(new[] { ';' });
					if (tokens != null && tokens.Length >= 2)
					{
						string selected;
						if (values[0] is bool value)
							selected = value ? tokens[0] : tokens[1];
						else
							return null;
						if(targetType == typeof(double))
							return double.Parse(selected, System.Globalization.CultureInfo.InvariantCulture);
						if (targetType == typeof(int))
							return int.Parse(selected);
						if (targetType == typeof(TextDecorationCollection))
						{
							// "Underline" is the only decoration recognised; any other text gives
							// null.
							if (selected== "Underline")
								return TextDecorations.Underline;
							return null;
						}
						return null;
					}
				}
			}
			// There is no gate here. The second flag takes priority, then the first, and TrueValue
			// is returned only when both are false.
			if (values.Count() == 5) // isTrue, isFalse, TrueValue, FalseValue, GatedValue
			{
				if (values[0] is bool)
				{
					var isTrue = (bool)values[0];
					if (values[1] is bool)
					{
						var isFalse = (bool)values[1];

						var TrueValue = values.TryGet(2);
						var FalseValue = values.TryGet(3);
						var GatedValue = values.TryGet(4);

						if (isFalse)
							return GatedValue;

						if (isTrue)
							return FalseValue;

						return TrueValue;
					}
				}
			}
			if (values.Count() >= 2) // isTrue, TrueValue, FalseValue
			{
				if (values[0] is bool)
				{
					var isTrue = (bool)values[0];

					var TrueValue = values.TryGet(1);
					var FalseValue = values.TryGet(2);

					if (!isTrue)
						return FalseValue;
					else
						return TrueValue;
				}
			}
			// A single value without a usable string parameter also ends here.
			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
