using MeldeTia.Tools;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	/// <summary>
	/// Converter to select the specified brush based on the bool expression.
	/// Takes 3+1 arguments:
	/// * predicate
	/// * brush to be used when the predicate is 'true'
	/// * brush to be used when the predicate is 'false'
	/// * (optional) boolean value forcing the brush selection only when true.
	/// </summary>
	public class ConditionalBrushSelector : IMultiValueConverter
	{
		public bool IsGated { get; set; }

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (values.Count() < 2 || values[0] == null)
				return null;
			var argumentCount = values.Count();
			bool isGateOn = true;
			// When gated, a trailing bool is the gate and is left out of the count. If the last
			// value is not a bool, the count stays and the gate stays on.
			if (argumentCount > 0 && IsGated)
			{
				if (values.Last() is bool)
				{
					var isGated = (bool)values.Last();
					isGateOn = isGated;
					argumentCount--;
				}
			}
			if (argumentCount == 5) // isTrue, isFalse, TrueValue, FalseValue, GatedValue
			{
				if (values[0] is bool)
				{
					var isTrue = (bool)values[0];
					if (values[1] is bool)
					{
						var isFalse = (bool)values[1];

						var TrueValue = values.TryGet(2) as Brush;
						var FalseValue = values.TryGet(3) as Brush;
						var GatedValue = values.TryGet(4) as Brush;

						// The second flag wins over the first. With the gate off, TrueValue is
						// returned whatever the flags are.
						if (isFalse && isGateOn)
							return GatedValue;

						if (isTrue && isGateOn)
							return FalseValue;

						return TrueValue;
					}
				}
			}
			// Also reached with five values when values[1] is not a bool. In that case values[1]
			// is read as the true brush.
			if (argumentCount >= 2) // isTrue, TrueValue, FalseValue
			{
				if (values[0] is bool)
				{
					var isTrue = (bool)values[0];

					var TrueValue = values.TryGet(1) as Brush;
					var FalseValue = values.TryGet(2) as Brush;

					// A false gate selects the false brush even when the predicate is true.
					if (!(isTrue && isGateOn))
						return FalseValue;
					else
						return TrueValue;
				}
			}
			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
