/*
 * Static extension helpers for arrays, lists, dictionaries, strings and sequences. Many of them
 * turn a null source, an out-of-range index or a missing key into a default value, an empty
 * collection, null or false instead of throwing. Others still dereference or enumerate their
 * argument directly. The dictionary helpers share a lookup-then-insert pattern. Subtract uses the
 * private NullEqualsEmptyComparer when values are strings. The PushScoped methods change a
 * collection at once and return an IDisposable built around a delegate that reverses that change.
 */
using Dravidor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MeldeTia.Tools
{
	public static class DataExtensions
	{
		/// <summary>
		/// Lets callers enumerate a possibly null sequence without a check. Null becomes a new
		/// empty array, and any other source is returned as is rather than copied.
		/// </summary>
		public static IEnumerable<T1> EnsureNotNull<T1>(this IEnumerable<T1> source)
		{
			IEnumerable<T1> result = source;
			if(source == null)
			{
				result = new T1[0];
			}
			return result;
		}
		public static IEnumerable EnsureNotNull(this IEnumerable source)
		{
			return source ?? new object[0];
		}
		public static bool IsNullOrEmpty<T1>(this T1[] array)
		{
			return array == null || array.Length == 0;
		}
		public static bool IsNullOrEmpty<T1>(this List<T1> list)
		{
			return list == null || list.Count == 0;
		}
		/// <summary>
		/// Returns default(T1) for a null array or an index outside 0..Length-1. For an array of
		/// length 3, indexes 3 and -1 both yield default, so a stored default looks the same as a
		/// miss.
		/// </summary>
		public static T1 TryGet<T1>(this T1[] array, int index)
		{
			if(array == null || index < 0 || index >= array.Length)
			{
				return default(T1);
			}
			return array[index];
		}
		/// <summary>
		/// An unsigned index cannot be negative, so only the upper bound is checked. The cast to
		/// int happens after index &lt; Length holds, so it cannot wrap.
		/// </summary>
		public static T1 TryGet<T1>(this T1[] array, uint index)
		{
			if(array == null || index >= array.Length)
			{
				return default(T1);
			}
			return array[(int)index];
		}
		/// <summary>
		/// Use this overload when a stored default must be told apart from a miss. The bool reports
		/// whether the index was in range.
		/// </summary>
		public static bool TryGet<T1>(this T1[] array, int index, out T1 value)
		{
			if(array == null || index < 0 || index >= array.Length)
			{
				value = default(T1);
				return false;
			}
			value = array[index];
			return true;
		}
		/// <summary>
		/// Writes to a null array or an out-of-range index are ignored without any signal to the
		/// caller.
		/// </summary>
		public static void TrySet<T1>(this T1[] array, int index, T1 value)
		{
			if(array == null || index < 0 || index >= array.Length)
			{
				return;
			}
			array[index] = value;
		}
		/// <summary>
		/// Returns an empty nullable on a miss, so a stored 0 comes back as 0 rather than looking
		/// like a miss.
		/// </summary>
		public static T1? TryGet2<T1>(this T1[] array, int index) where T1 : struct
		{
			if(array == null || index < 0 || index >= array.Length)
			{
				return default(T1?);
			}
			return array[index];
		}
		public static T1 TryGet<T1>(this IList<T1> list, int index)
		{
			if(list == null || index < 0 || index >= list.Count)
			{
				return default(T1);
			}
			return list[index];
		}
		public static T1? TryGet2<T1>(this List<T1> list, int index) where T1 : struct
		{
			if(list == null || index < 0 || index >= list.Count)
			{
				return default(T1?);
			}
			return list[index];
		}
		/// <summary>
		/// A null item is skipped and reported with false. The list itself must be non-null.
		/// </summary>
		public static bool AddIfNotNull<T1>(this List<T1> list, T1 item) where T1 : class
		{
			if(item == null)
			{
				return false;
			}
			list.Add(item);
			return true;
		}
		public static bool HasData<T1>(this T1[] array)
		{
			if(array == null)
			{
				return false;
			}
			return array.Length != 0;
		}
		/// <summary>
		/// A null source becomes a one-element array. Otherwise the result is a lazy Concat, so
		/// items added to source before enumeration are still seen.
		/// </summary>
		public static IEnumerable<T1> AppendSlow<T1>(this IEnumerable<T1> source, T1 item)
		{
			if(source == null)
			{
				return new T1[]
				{
					item
				};
			}
			return source.Concat(new T1[]
			{
				item
			});
		}
		/// <summary>
		/// Each call allocates a new array one longer than the input: a 4-element array gives a new
		/// 5-element copy.
		/// </summary>
		public static T1[] AppendSlow<T1>(this T1[] array, T1 item)
		{
			if(array == null)
			{
				return new T1[]
				{
					item
				};
			}
			return array.Concat(new T1[]
			{
				item
			}).ToArray<T1>();
		}
		/// <summary>
		/// Unlike AppendSlow, source must be non-null, because Enumerable.Concat throws
		/// ArgumentNullException for a null second sequence.
		/// </summary>
		public static IEnumerable<T1> PrependSlow<T1>(this IEnumerable<T1> source, T1 item)
		{
			return new T1[]
			{
				item
			}.Concat(source);
		}
		public static IEnumerable<T1> WhereNotNull<T1>(this IEnumerable<T1> source) where T1 : class
		{
			return Enumerable.Where<T1>(source, (T1 item) =>
			{
				return item != null;
			});
		}
		/// <summary>
		/// Eager counterpart of WhereNotNull: it filters and copies at once, so later changes to
		/// source are not reflected.
		/// </summary>
		public static T1[] WhereNotNullArray<T1>(this IEnumerable<T1> source) where T1 : class
		{
			return Enumerable.ToArray<T1>(Enumerable.Where<T1>(source, (T1 item) =>
			{
				return item != null;
			}));
		}
		/// <summary>
		/// The selector runs once per element while ToArray materializes the result. A null source
		/// yields an empty array.
		/// </summary>
		public static T2[] ArraySelect<T1, T2>(this IEnumerable<T1> source, Func<T1, T2> selector)
		{
			T2[] result;
			if(source == null)
			{
				result = null;
			}
			else
			{
				IEnumerable<T2> enumerable = Enumerable.Select<T1, T2>(source, selector);
				if(enumerable == null)
				{
					result = null;
				}
				else
				{
					result = Enumerable.ToArray<T2>(enumerable);
				}
			}
			// Folds every null path above into an empty array, so callers never receive null from
			// this method.
			if(result == null)
			{
				result = new T2[0];
			}
			return result;
		}
		public static T1[] ArrayWhere<T1>(this IEnumerable<T1> source, Func<T1, bool> predicate)
		{
			T1[] result;
			if(source == null)
			{
				result = null;
			}
			else
			{
				IEnumerable<T1> enumerable = Enumerable.Where<T1>(source, predicate);
				if(enumerable == null)
				{
					result = null;
				}
				else
				{
					result = Enumerable.ToArray<T1>(enumerable);
				}
			}
			if(result == null)
			{
				result = new T1[0];
			}
			return result;
		}
		/// <summary>
		/// Drops null and "" but keeps whitespace-only strings such as " ". IsNonTrivial treats
		/// those as empty.
		/// </summary>
		public static IEnumerable<string> ExceptNullOrEmpty(this IEnumerable<string> source)
		{
			return Enumerable.Where<string>(source, (string item) =>
			{
				return !string.IsNullOrEmpty(item);
			});
		}
		/// <summary>
		/// The dictionary must be non-null. A missing key yields default(T2) and leaves the
		/// dictionary unchanged.
		/// </summary>
		public static T2 GetOrDefault<T1, T2>(this Dictionary<T1, T2> dictionary, T1 key)
		{
			T2 value;
			if(dictionary.TryGetValue(key, out value))
			{
				return value;
			}
			return default(T2);
		}
		/// <summary>
		/// On a miss, creates a T2 through its parameterless constructor, stores it under key and
		/// returns it. For a reference-type T2 the returned object is the stored one, so changes to
		/// it show up on later lookups.
		/// </summary>
		public static T2 GetOrInsertNew<T1, T2>(this Dictionary<T1, T2> dictionary, T1 key) where T2 : new()
		{
			T2 value;
			if(dictionary.TryGetValue(key, out value))
			{
				return value;
			}
			Dictionary<T1, T2> target = dictionary;
			T1 targetKey = key;
			T2 result;
			T2 created;
			created = (result = Activator.CreateInstance<T2>());
			target[targetKey] = created;
			return result;
		}
		/// <summary>
		/// Same lookup-then-insert as the Dictionary overload, using OrderedDictionary's
		/// TryGetValue and indexer.
		/// </summary>
		public static T2 GetOrInsertNew<T1, T2>(this OrderedDictionary<T1, T2> dictionary, T1 key, object unused) where T2 : new()
		{
			T2 value;
			if(dictionary.TryGetValue(key, out value))
			{
				return value;
			}
			OrderedDictionary<T1, T2> target = dictionary;
			T1 targetKey = key;
			T2 result;
			T2 created;
			created = (result = Activator.CreateInstance<T2>());
			target[targetKey] = created;
			return result;
		}
		/// <summary>
		/// The factory runs only on a miss and receives the key. Whatever it returns, including
		/// null, is stored and returned.
		/// </summary>
		public static T2 GetOrInsert<T1, T2>(this Dictionary<T1, T2> dictionary, T1 key, Func<T1, T2> factory)
		{
			T2 value;
			if(dictionary.TryGetValue(key, out value))
			{
				return value;
			}
			Dictionary<T1, T2> target = dictionary;
			T1 targetKey = key;
			T2 result;
			T2 created;
			created = (result = factory(key));
			target[targetKey] = created;
			return result;
		}
		public static T2 GetOrInsert<T1, T2>(this OrderedDictionary<T1, T2> dictionary, T1 key, Func<T1, T2> factory)
		{
			T2 value;
			if(dictionary.TryGetValue(key, out value))
			{
				return value;
			}
			OrderedDictionary<T1, T2> target = dictionary;
			T1 targetKey = key;
			T2 result;
			T2 created;
			created = (result = factory(key));
			target[targetKey] = created;
			return result;
		}
		/// <summary>
		/// Writes through the indexer, so a later element with an equal key replaces an earlier one
		/// instead of throwing as ToDictionary does. Items a1 and a2, both keyed "a", give {"a":
		/// a2}. A null source gives an empty dictionary.
		/// </summary>
		public static Dictionary<T1, T2> ToOverridingDictionary<T1, T2>(this IEnumerable<T2> source, Func<T2, T1> keySelector, IEqualityComparer<T1> comparer = null)
		{
			Dictionary<T1, T2> dictionary = (comparer == null) ? new Dictionary<T1, T2>() : new Dictionary<T1, T2>(comparer);
			if(source != null)
			{
				using(IEnumerator<T2> enumerator = source.GetEnumerator())
				{
					while(enumerator.MoveNext())
					{
						T2 current = enumerator.Current;
						dictionary[keySelector(current)] = current;
					}
				}
			}
			return dictionary;
		}
		/// <summary>
		/// Same overwrite rule, but the stored value comes from valueSelector. Both selectors run
		/// once per element.
		/// </summary>
		public static Dictionary<T1, T2> ToOverridingDictionary<T1, T2, T3>(this IEnumerable<T3> source, Func<T3, T1> keySelector, Func<T3, T2> valueSelector, IEqualityComparer<T1> comparer = null)
		{
			Dictionary<T1, T2> dictionary = (comparer == null) ? new Dictionary<T1, T2>() : new Dictionary<T1, T2>(comparer);
			if(source != null)
			{
				using(IEnumerator<T3> enumerator = source.GetEnumerator())
				{
					while(enumerator.MoveNext())
					{
						T3 current = enumerator.Current;
						dictionary[keySelector(current)] = valueSelector(current);
					}
				}
			}
			return dictionary;
		}
		/// <summary>
		/// Duplicates under the chosen comparer collapse into one entry. A null source yields an
		/// empty set.
		/// </summary>
		public static HashSet<T1> ToHashSet<T1>(this IEnumerable<T1> source, IEqualityComparer<T1> comparer = null)
		{
			HashSet<T1> hashSet = (comparer == null) ? new HashSet<T1>() : new HashSet<T1>(comparer);
			if(source != null)
			{
				using(IEnumerator<T1> enumerator = source.GetEnumerator())
				{
					while(enumerator.MoveNext())
					{
						T1 current = enumerator.Current;
						hashSet.Add(current);
					}
				}
			}
			return hashSet;
		}

		public static HashSet<T1> ToHashSet2<T1>(this IEnumerable<T1> source, IEqualityComparer<T1> comparer = null)
		{
			return source.ToHashSet(comparer);
		}
		public static bool IsNullOrEmpty(this string str)
		{
			return string.IsNullOrEmpty(str);
		}
		/// <summary>
		/// True only if something remains after trimming whitespace. null and "  " give false,
		/// while " x " gives true.
		/// </summary>
		public static bool IsNonTrivial(this string str)
		{
			string text = str;
			return !string.IsNullOrEmpty((text != null) ? text.Trim() : null);
		}
		/// <summary>
		/// Only null and "" are replaced. A whitespace-only string is returned unchanged.
		/// </summary>
		public static string ReplaceIfNullOrEmpty(this string str, string replacement)
		{
			if(!string.IsNullOrEmpty(str))
			{
				return str;
			}
			return replacement;
		}
		/// <summary>
		/// "a\\b\\c" becomes "a/b/c". null passes through as null.
		/// </summary>
		public static string WithForwardSlashes(this string str)
		{
			if(str == null)
			{
				return null;
			}
			return str.Replace('\\', '/');
		}
		public static string NullIfEmpty(this string str)
		{
			if(!string.IsNullOrEmpty(str))
			{
				return str;
			}
			return null;
		}
		/// <summary>
		/// Uses the ordinal, case-sensitive string == operator, so "A" vs "a" keeps str. When both
		/// are null the result is null.
		/// </summary>
		public static string NullIfEquals(this string str, string value)
		{
			if(!(str == value))
			{
				return str;
			}
			return null;
		}
		/// <summary>
		/// A null array and a non-empty array are both returned unchanged. Only a zero-length array
		/// becomes null.
		/// </summary>
		public static T1[] NullIfEmpty<T1>(this T1[] array)
		{
			if(array == null || array.Length != 0)
			{
				return array;
			}
			return null;
		}
		/// <summary>
		/// str must be non-null. "a,,b" split on ',' gives ["a", "b"].
		/// </summary>
		public static string[] SplitRemovingEmpty(this string str, params char[] separators)
		{
			return str.Split(separators, StringSplitOptions.RemoveEmptyEntries);
		}
		/// <summary>
		/// A null or empty value counts as found, even when str is null. Otherwise this is a
		/// culture-invariant, case-insensitive substring search.
		/// </summary>
		public static bool ContainsInsensitive(this string str, string value)
		{
			if(string.IsNullOrEmpty(value))
			{
				return true;
			}
			return str != null && str.IndexOf(value, StringComparison.InvariantCultureIgnoreCase) != -1;
		}
		/// <summary>
		/// Two nulls compare equal. null and "" do not, because the comparer orders null before any
		/// string.
		/// </summary>
		public static bool EqualsInsensitive(this string str, string value)
		{
			return StringComparer.InvariantCultureIgnoreCase.Compare(str, value) == 0;
		}
		/// <summary>
		/// Only the first character is uppercased, and the rest is kept as is: "hello" becomes
		/// "Hello".
		/// </summary>
		public static string UpcaseFirstLetter(this string str)
		{
			if(string.IsNullOrEmpty(str))
			{
				return str;
			}
			return char.ToUpper(str[0]).ToString() + str.Substring(1);
		}
		public static string OverrideIfDefault(this string str, string defaultValue)
		{
			if(!string.IsNullOrEmpty(str))
			{
				return str;
			}
			return defaultValue;
		}
		/// <summary>
		/// Returns the zero-based position of the first match and stops there. Returns null if
		/// nothing matches. source must be non-null.
		/// </summary>
		public static int? IndexOf<T1>(this IEnumerable<T1> source, Func<T1, bool> predicate)
		{
			int index = 0;
			foreach(T1 current in source)
			{
				if(predicate(current))
				{
					return new int?(index);
				}
				index++;
			}
			return null;
		}
		/// <summary>
		/// Returns null for a null or empty source where Enumerable.Max would throw.
		/// </summary>
		public static int? MaxOrDefault<T1>(this IEnumerable<T1> source, Func<T1, int> selector)
		{
			T1[] array = (source != null) ? Enumerable.ToArray<T1>(source) : null;
			if(array == null || array.Length == 0)
			{
				return null;
			}
			return new int?(Enumerable.Max<T1>(source, selector));
		}
		/// <summary>
		/// Returns a copy without the entries whose key is present in entries with an equal value.
		/// {a:1, b:2} minus [(a,1), (b,3)] gives {b:2}. A null entries argument returns the
		/// original dictionary itself, not a copy.
		/// </summary>
		public static Dictionary<T1, T2> Subtract<T1, T2>(this Dictionary<T1, T2> dictionary, IEnumerable<KeyValuePair<T1, T2>> entries)
		{
			if(entries == null)
			{
				return dictionary;
			}
			Dictionary<T1, T2> result = new Dictionary<T1, T2>(dictionary);
			IEqualityComparer<T2> equalityComparer = EqualityComparer<T2>.Default;
			// For string values, null and "" count as equal, so {k:null} minus [(k,"")] removes k.
			if(typeof(T2) == typeof(string))
			{
				equalityComparer = (IEqualityComparer<T2>)(object)DataExtensions.NullEqualsEmptyComparer.Instance;
			}
			using(IEnumerator<KeyValuePair<T1, T2>> enumerator = entries.GetEnumerator())
			{
				while(enumerator.MoveNext())
				{
					KeyValuePair<T1, T2> keyValuePair = enumerator.Current;
					T2 right;
					if(result.TryGetValue(keyValuePair.Key, out right) && equalityComparer.Equals(right, keyValuePair.Value))
					{
						result.Remove(keyValuePair.Key);
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Searches [start, start+count). With the default count, start + int.MaxValue wraps
		/// negative, so end &lt; start catches it. Any end past the data is clamped to Length.
		/// Returns -1 when the byte is not found.
		/// </summary>
		public static int IndexOf(this byte[] data, byte value, int start = 0, int count = int.MaxValue)
		{
			int end = start + count;
			if(end < start || end > data.Length)
			{
				end = data.Length;
			}
			for(int i = start; i < end; i++)
			{
				if(data[i] == value)
				{
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// Expects list sorted ascending under comparer, which returns a negative number when the
		/// element is less than value. For [1,3,5,7] and value 4, the binary phase ends at low=2
		/// and the backward walk moves to 1, the index of 3.
		/// </summary>
		public static int BinarySearchForLowerBound<T1, T2>(this T1[] list, T2 value, Func<T1, T2, int> comparer, int low, int high)
		{
			if(list == null)
			{
				throw new ArgumentNullException("list");
			}
			while(low < high)
			{
				int middle = (high + low) / 2;
				if(comparer(list[middle], value) < 0)
				{
					low = middle + 1;
				}
				else
				{
					high = middle - 1;
				}
			}
			// The two linear walks settle the final position after the coarse binary phase. The
			// result is the last index whose element is <= value, or 0 when every element is
			// greater.
			for(; low > 0 && comparer(list[low], value) > 0; low--);
			for(; low < list.Length - 1 && comparer(list[low + 1], value) <= 0; low++);
			return low;
		}
		/// <summary>
		/// Searches the whole array. On an empty array high is -1, so it returns 0 without reading
		/// any element.
		/// </summary>
		public static int BinarySearchForLowerBound<T1, T2>(this T1[] list, T2 value, Func<T1, T2, int> comparer)
		{
			return DataExtensions.BinarySearchForLowerBound<T1, T2>(list, value, comparer, 0, list.Length - 1);
		}
		/// <summary>
		/// A null array comes back as null. Asking for the whole array returns the same instance,
		/// so writes to the result also change data. A length of int.MaxValue means up to the end.
		/// </summary>
		public static byte[] Slice(this byte[] data, int offset, int length)
		{
			if(data == null)
			{
				return data;
			}
			if(offset == 0 && length == data.Length)
			{
				return data;
			}
			if(length == 2147483647)
			{
				length = data.Length - offset;
			}
			byte[] array = new byte[length];
			Array.Copy(data, offset, array, 0, length);
			return array;
		}
		public static T1[] Slice<T1>(this T1[] data, int offset, int length)
		{
			if(data == null)
			{
				return data;
			}
			if(length == 2147483647)
			{
				length = data.Length - offset;
			}
			if(offset == 0 && length == data.Length)
			{
				return data;
			}
			T1[] array = new T1[length];
			Array.Copy(data, offset, array, 0, length);
			return array;
		}
		/// <summary>
		/// Always copies element by element, so the result never shares storage with the list. A
		/// length of int.MaxValue means up to the end.
		/// </summary>
		public static T1[] Slice<T1>(this List<T1> list, int offset, int length)
		{
			if(list == null)
			{
				return null;
			}
			if(length == 2147483647)
			{
				length = list.Count - offset;
			}
			T1[] array = new T1[length];
			for(int i = 0; i < length; i++)
			{
				array[i] = list[offset + i];
			}
			return array;
		}
		/// <summary>
		/// Returns the only element. A null source, an empty one, or one with two or more elements
		/// gives default(T1) instead of throwing. Enumeration stops at the second element.
		/// </summary>
		public static T1 SingleOrDefaultNoThrow<T1>(this IEnumerable<T1> source)
		{
			if(source == null)
			{
				return default(T1);
			}
			T1 result = default(T1);
			bool found = false;
			using(IEnumerator<T1> enumerator = source.GetEnumerator())
			{
				while(enumerator.MoveNext())
				{
					T1 current = enumerator.Current;
					if(found)
					{
						return default(T1);
					}
					result = current;
					found = true;
				}
			}
			return result;
		}
		/// <summary>
		/// Ties keep the first element seen, because only a strictly greater key replaces it. An
		/// empty source yields default(T1).
		/// </summary>
		public static T1 MaxOrDefaultBy<T1, T2>(this IEnumerable<T1> source, Func<T1, T2> selector) where T2 : IComparable<T2>
		{
			bool found = false;
			T1 result = default(T1);
			T2 maxKey = default(T2);
			foreach(T1 current in source)
			{
				T2 key = selector(current);
				if(!found)
				{
					result = current;
					maxKey = key;
					found = true;
				}
				else if(key.CompareTo(maxKey) > 0)
				{
					result = current;
					maxKey = key;
				}
			}
			return result;
		}
		/// <summary>
		/// The delegate pops whatever is on top when it runs. Nested scopes therefore restore the
		/// stack only if they are undone in reverse order of pushing.
		/// </summary>
		public static IDisposable PushScoped<T1>(this Stack<T1> collection, T1 value)
		{
			Stack<T1> stack = collection;
			stack.Push(value);
			return new ActionDisposable(delegate
			{
				stack.Pop();
			});
		}
		/// <summary>
		/// If value was already in the set, Add changes nothing, but the delegate still removes it.
		/// </summary>
		public static IDisposable PushScoped<T1>(this HashSet<T1> collection, T1 value)
		{
			HashSet<T1> stack = collection;
			T1 item = value;
			stack.Add(item);
			return new ActionDisposable(delegate
			{
				stack.Remove(item);
			});
		}
		/// <summary>
		/// Dictionary.Add throws ArgumentException for a key already present, so no scope is
		/// created in that case.
		/// </summary>
		public static IDisposable PushScoped<T1, T2>(this Dictionary<T1, T2> collection, T1 keyValue, T2 value)
		{
			Dictionary<T1, T2> stack = collection;
			T1 key = keyValue;
			stack.Add(key, value);
			return new ActionDisposable(delegate
			{
				stack.Remove(key);
			});
		}
		public static bool IsNullOrEmpty<T1>(this IList<T1> list)
		{
			return list == null || list.Count == 0;
		}
		/// <summary>
		/// Compares strings culture-invariantly and case-sensitively, with null treated as "".
		/// Hashing applies the same substitution, so null and "" hash alike.
		/// </summary>
		private class NullEqualsEmptyComparer : IEqualityComparer<string>
		{
			public static NullEqualsEmptyComparer Instance = new NullEqualsEmptyComparer();

			public bool Equals(string x, string y)
			{
				return StringComparer.InvariantCulture.Equals(x ?? "", y ?? "");
			}

			public int GetHashCode(string obj)
			{
				return StringComparer.InvariantCulture.GetHashCode(obj ?? "");
			}
		}
	}
}
