/*
 * Turns a value into display text: the Label attribute text of an enum member if it has one,
 * otherwise the value's ToString, and null for null. Converting back always yields null.
 */
using MeldeTia.Tools;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	/// <summary>
	/// Converts enum values to their annotated descriptions
	/// </summary>
	public class EnumValueConverter : IValueConverter
	{
		/// <summary>
		/// Returns null instead of throwing when the value is not an enum, has no Label, or
		/// reflection fails.
		/// </summary>
		public static string TryFetchAnnotation(object value)
		{
			if (value != null && value.GetType().IsEnum)
			{
				try
				{
					// Looks up the member's field by its name. A value that matches no single
					// named member yields no field, so no label is found.
					var fld = value.GetType().GetField(value.ToString());
					if (fld != null && fld.GetCustomAttributes(typeof(LabelAttribute), false)?.FirstOrDefault() is LabelAttribute att)
						return att.Label;
				}
				catch { }
			}
			return null;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var annot = TryFetchAnnotation(value);
			if (annot == null)
			{
				if (value == null)
					return null;
				else
					annot = value.ToString();
			}
			return annot;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
