/*
 * Maps the names of T's members to their values through a lookup built once for each enum type.
 * The nested class does the same lookup ignoring case. Null or unknown names return null instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

[PersistedStore]
public class EnumParser<T> where T : struct, Enum
{
	private static Dictionary<string, T> _ValuesByName = DataExtensions.ToOverridingDictionary<string, T>(
		Enum.GetValues(typeof(T)).OfType<T>(), value => value.ToString(), null);

	public static T? ParseOrNull(string name)
	{
		T value;
		// The null check is needed because Dictionary.TryGetValue throws on a null key.
		if (name != null && _ValuesByName.TryGetValue(name, out value))
		{
			return value;
		}
		return null;
	}

	public static class CaseInsensitiveEnumParser
	{
		private static Dictionary<string, T> _ValuesByName = DataExtensions.ToOverridingDictionary<string, T>(
			Enum.GetValues(typeof(T)).OfType<T>(), value => value.ToString(), StringComparer.InvariantCultureIgnoreCase);

		public static T? ParseOrNullIgnoreCase(string name)
		{
			T value;
			if (name != null && _ValuesByName.TryGetValue(name, out value))
			{
				return value;
			}
			return null;
		}
	}
}
