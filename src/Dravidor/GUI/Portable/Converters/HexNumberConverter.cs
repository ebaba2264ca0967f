/*
 * Shows a number as hex padded to eight digits, or as a count of K when UseDecimalForRoundValues
 * is set and the number is a multiple of 1024. Converting back parses hex or decimal text with an
 * optional K or M suffix.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class HexNumberConverter : IValueConverter
	{
		public bool UseDecimalForRoundValues { get; set; }

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			ulong typedValue = (ulong)System.Convert.ChangeType(value, typeof(ulong));
			if (typedValue == 0)
				return "0";
			// Masking with 1023 tests divisibility by 1024: 4096 shows as 4K, while 4097 shows as
			// 0x00001001.
			if (UseDecimalForRoundValues && (typedValue & 1023) == 0)
				return $"{typedValue/1024}K";
			return $"0x{typedValue:x8}";
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var asText = (value?.ToString() ?? "").Trim();
			ulong multiplier = 1, val = 0;
			// The suffix only chooses the multiplier. For example, "0x10K" parses as 16 × 1024 =
			// 16384.
			if (asText.EndsWith("K", StringComparison.InvariantCultureIgnoreCase))
				multiplier = 1024;
			else if (asText.EndsWith("M", StringComparison.InvariantCultureIgnoreCase))
				multiplier = 1024 * 1024;

			// Removes every trailing k or m letter, not just one.
			asText = asText.TrimEnd('k', 'K', 'm', 'M');
            if (asText.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                // A bare "0x" or empty text leaves the value at 0.
                if (asText.Length > 2)
                    val = ulong.Parse(asText.Substring(2), System.Globalization.NumberStyles.HexNumber);
            }
            else if (asText.Length > 0)
				val = ulong.Parse(asText);
			// Converts the scaled value to the bound type. A result too large for that type throws
			// OverflowException.
			return System.Convert.ChangeType(val * multiplier, targetType);
		}
	}
}
