/*
 * Lists the members of the bound value's enum type and leaves out those marked with
 * MarkerAttribute2. The list is built once for each enum type and then served from a cache held by
 * this converter instance.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class EnumValueFetcher : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Null or non-enum values give an empty array rather than null, so a list bound to the
			// result shows nothing.
			if (value == null)
				return new string[0];
			var targetValueType = value.GetType();
			if(!targetValueType.IsEnum)
				return new string[0];
			Array ret;
			if (_ValueDict.TryGetValue(targetValueType, out ret))
				return ret;
			return _ValueDict[targetValueType] = GetEnumValues(targetValueType);
		}

		private Array GetEnumValues(Type enumType)
		{
			List<object> ret = new List<object>();
			foreach(var evalue in Enum.GetValues(enumType))
			{
				try
				{
					// A member whose lookup throws is silently left out of the list.
					var fld = enumType.GetField(evalue.ToString());
					if(fld != null && fld.GetCustomAttributes(typeof(MarkerAttribute2), false)?.FirstOrDefault() is MarkerAttribute2)
						continue;
					ret.Add(evalue);
				}
				catch { }
			}
			return ret.ToArray();
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Keyed by enum type. Each converter instance keeps its own cache.
		/// </summary>
		private Dictionary<Type, Array> _ValueDict = new Dictionary<Type, Array>();
	}
}
