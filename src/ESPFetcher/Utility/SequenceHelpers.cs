/*
 * Static helpers for sequences, arrays, dictionaries and byte buffers, built on the nested
 * Transform delegate instead of the Func types. The IEnumerable-returning methods are iterators,
 * so their null checks and loops run only when the caller enumerates the result, and each new
 * enumeration runs them again. The array and dictionary methods build their result at once. Most
 * helpers treat a null source as empty, though several return null, -1 or false instead.
 * ApplyCollectionChange replays one ObservableCollection change event onto a second list, keeping
 * the two in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

public static class SequenceHelpers {

    
    /// <summary>
    /// Yields each non-null source's items in order, skipping null entries; a null params array
    /// yields nothing.
    /// </summary>
    public static IEnumerable<T1> ConcatAll<T1>(params IEnumerable<T1>[] sources) {
                        if ((sources == null)) {
                            yield break;
                        }
            for (int index=0; index < sources.Length; index++) {
                                if ((sources[index] == null)) {
                                    continue;
                                }
                foreach (T1 item in sources[index]) {
                    yield return item;
                }
            }
    }
    
    
    /// <summary>
    /// Goes through OfType, so elements that are not T1, and null elements, are dropped rather than
    /// throwing as a cast would.
    /// </summary>
    public static IEnumerable<T1> Cast<T1>(IEnumerable source) {
                        if ((source == null)) {
                            yield break;
                        }
            else {
                foreach (T1 item in source.OfType<T1>()) {
                    yield return item;
                }
            }
    }
    
    
    /// <summary>
    /// Lazy projection: the selector runs once per item only as the result is enumerated.
    /// </summary>
    public static IEnumerable<T2> Select<T1, T2>(IEnumerable<T1> source, Transform<T1, T2> selector) {
                        if ((source == null)) {
                            yield break;
                        }
            foreach (T1 item in source) {
                yield return selector(item);
            }
    }
    
    /// <summary>
    /// Eager array form: a null array gives null rather than an empty array, and the result always
    /// has the source's length.
    /// </summary>
    public static T2[] Select<T1, T2>(T1[] source, Transform<T1, T2> selector) {
        if ((source == null)) {
            return null;
        }
        T2[] result = new T2[source.Length];
        for (int index=0; index < source.Length; index++) {
            result[index] = selector(source[index]);
        }
        return result;
    }
    
    
    /// <summary>
    /// Keeps the first item with the largest selector value, because a tie does not pass the strict
    /// greater-than test; with values 3, 7, 7 the first 7 is returned. When no item passes the
    /// predicate, the result is default(T1).
    /// </summary>
    public static T1 MaxBy<T1>(IEnumerable<T1> source, Transform<T1, int> selector, Transform<T1, bool> predicate = null) {
        int maxValue = int.MinValue;
        T1 maxItem = default(T1);
        foreach (T1 item in source) {
            if (((predicate == null) 
                        || predicate(item))) {
                int value = selector(item);
                if ((value > maxValue)) {
                    maxValue = value;
                    maxItem = item;
                }
            }
        }
        return maxItem;
    }
    
    /// <summary>
    /// A null predicate lets every item through, so this then behaves like the lazy Select.
    /// </summary>
    public static IEnumerable<T2> SelectWhere<T1, T2>(IEnumerable<T1> source, Transform<T1, T2> selector, Transform<T1, bool> predicate) {
        if ((source == null)) {
                        yield break;
        }
        foreach (T1 item in source) {
                        if ((predicate == null) || predicate(item)) {
               yield return selector(item);
                        }
        }
    }
    
    /// <summary>
    /// Materialises the filtered projection at once; a null source gives an empty array through
    /// ToArray.
    /// </summary>
    public static T2[] SelectToArray<T1, T2>(IEnumerable<T1> source, Transform<T1, T2> selector, Transform<T1, bool> predicate = null) {
        return ToArray<T2>(SelectWhere<T1, T2>(source, selector, predicate));
    }
    
    
    /// <summary>
    /// Items are not filtered by type here; only the optional filter decides, and both delegates
    /// receive the raw object.
    /// </summary>
    public static IEnumerable<T1> OfTypeSelect<T1>(IEnumerable source, Transform<object, T1> selector, Transform<object, bool> filter = null) {
                        if ((source == null)) {
                            yield break;
                        }
            foreach (object item in source) {
                                if (((filter == null) 
                                || filter(item))) {
                   yield return selector(item);
                                }
            }
    }
    
    
    /// <summary>
    /// The predicate is required whenever the source is not null; a null source counts as 0.
    /// </summary>
    public static int CountWhere<T1>(IEnumerable<T1> source, Transform<T1, bool> predicate) {
        if ((source == null)) {
            return 0;
        }
        int count = 0;
        foreach (T1 item in source) {
            if (predicate(item)) {
                count++;
            }
        }
        return count;
    }
    
    
    /// <summary>
    /// A null predicate matches the first item, so this then returns the first element or
    /// defaultValue when the sequence is empty.
    /// </summary>
    public static T1 FindFirst<T1>(IEnumerable<T1> source, Transform<T1, bool> predicate, T1 defaultValue = default(T1)) {
        if ((source == null)) {
            return default(T1);
        }
        foreach (T1 item in source) {
            if (((predicate == null) 
            || predicate(item))) {
                return item;
            }
        }
        return defaultValue;
    }
    
    
    /// <summary>
    /// Returns the position of the first match, or -1 when there is none or either argument is
    /// null.
    /// </summary>
    public static int IndexOf<T1>(T1[] source, Transform<T1, bool> predicate) {
        if (((source == null) 
        || (predicate == null))) {
            return -1;
        }
        for (int index=0; index < source.Length; index++) {
            if (predicate(source[index])) {
                return index;
            }
        }
        return -1;
    }
    
    
    public static int IndexOf<T1>(List<T1> source, Transform<T1, bool> predicate) {
        if (((source == null) 
        || (predicate == null))) {
            return -1;
        }
        for (int index=0; index < source.Count; index++) {
            if (predicate(source[index])) {
                return index;
            }
        }
        return -1;
    }
    
    /// <summary>
    /// Null is searched for with a plain null test, because calling Equals on a null value would
    /// throw; other values use their own Equals.
    /// </summary>
    public static bool Contains<T1>(IEnumerable<T1> source, T1 value) {
        if ((value == null)) {
            
            foreach (T1 item in source) {
                if ((item == null)) {
                    return true;
                }
            }
        }
        else {
            foreach (T1 item in source) {
                if (value.Equals(item)) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Copies through a List so the source is enumerated only once; a null source gives an empty
    /// array.
    /// </summary>
    public static T1[] ToArray<T1>(IEnumerable<T1> source) {
        var list = new List<T1>();
        if ((source != null)) {
            foreach (T1 item in source) {
                list.Add(item);
            }
        }
        return list.ToArray();
    }

    public static List<T1> ToList<T1>(IEnumerable<T1> source) {
        var list = new List<T1>();
        if ((source != null)) {
            foreach (T1 item in source) {
                list.Add(item);
            }
        }
        return list;
    }

    /// <summary>
    /// Walks both sequences in step, and a null sequence counts as empty, so null and an empty list
    /// compare equal. A shorter sequence gives false. Two nulls at the same position match without
    /// calling the comparer. Otherwise a null on one side gives false, and a non-null pair goes to
    /// the comparer or to Equals.
    /// </summary>
    public static bool SequenceEqual<T1>(IEnumerable<T1> first, IEnumerable<T1> second, Func<T1, T1, bool> comparer = null) {
        using (IEnumerator<T1> enumerator1 = (first != null) ? first.GetEnumerator() : null) {
            using (IEnumerator<T1> enumerator2 = (second != null) ? second.GetEnumerator() : null) {
                while (true) {
                    bool hasNext1 = enumerator1 != null && enumerator1.MoveNext();
                    bool hasNext2 = enumerator2 != null && enumerator2.MoveNext();
                    // Both ran out together, so every earlier pair matched.
                    if (!hasNext1 && !hasNext2)
                        return true;
                    if (!hasNext1 || !hasNext2)
                        return false;
                    T1 item1 = enumerator1.Current, item2 = enumerator2.Current;
                    if (item1 == null) {
                        if (item2 == null)
                            continue;
                    }
                    if (!(item1 != null && item2 != null))
                        return false;
                    if (comparer != null) {
                        if (!comparer(item1, item2)) {
                            return false;
                        }
                    } else if (!item1.Equals(item2)) {
                        break;
                    }
                }
                return false;
            }
        }
    }

    public static bool IsNullOrEmpty<T1>(T1[] array) {
        return ((array == null) 
                    || (array.Length == 0));
    }
    
    /// <summary>
    /// The separator is added only once the builder holds text, so leading empty strings get no
    /// separator: selector results "", "a", "b" give "a b".
    /// </summary>
    public static string Join<T1>(IEnumerable<T1> source, Transform<T1, string> selector, string separator = " ") {
        var builder = new StringBuilder();
        foreach (T1 item in source) {
            if ((builder.Length != 0)) {
                builder.Append(separator);
            }
            builder.Append(selector(item));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Each key is stored through the indexer, so a repeated key overwrites its earlier value and
    /// the last value wins. Without a selector, every value is default(T2).
    /// </summary>
    public static Dictionary<T1, T2> ToDictionary<T1, T2>(IEnumerable<T1> keys, Transform<T1, T2> valueSelector = null) {
        var dictionary = new Dictionary<T1, T2>();
        if ((keys != null)) {
            foreach (T1 key in keys) {
                if ((valueSelector == null)) {
                    dictionary[key] = default(T2);
                }
                else {
                    dictionary[key] = valueSelector(key);
                }
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Each item is turned into one key/value pair; a repeated key keeps the value of its last
    /// pair.
    /// </summary>
    public static Dictionary<T1, T2> ToDictionary<T1, T2, T3>(IEnumerable<T3> source, Transform<T3, KeyValuePair<T1, T2>> pairSelector = null) {
        var dictionary = new Dictionary<T1, T2>();
        if ((source != null)) {
            foreach (T3 item in source) {
                var pair = pairSelector(item);
                dictionary[pair.Key] = pair.Value;
            }
        }
        return dictionary;
    }

    public static Dictionary<string, T1> ToDictionary<T1>(IEnumerable<string> keys, bool caseSensitive, Transform<string, T1> valueSelector = null) {
        // When the comparison ignores case, keys such as "Id" and "ID" share one entry and the
        // later value replaces the earlier one.
        var dictionary = new Dictionary<string, T1>(caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase);
        if ((keys != null)) {
            foreach (string key in keys) {
                if ((valueSelector == null)) {
                    dictionary[key] = default(T1);
                }
                else {
                    dictionary[key] = valueSelector(key);
                }
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Lazily yields the first occurrence of each value in source order. Null is tracked by a flag
    /// because a Dictionary cannot hold a null key.
    /// </summary>
    public static IEnumerable<T1> Distinct<T1>(IEnumerable<T1> source) {
        if ((source == null)) {
                        yield break;
        }
        var seen = new Dictionary<T1, bool>();
        bool seenNull = false;
        foreach (T1 item in source) {
                        if ((item == null)) {
                            if (seenNull) {
                                continue;
                            }
                            seenNull = true;
                            yield return item;
                            continue;
                        }
                        if (seen.ContainsKey(item)) {
                            continue;
                        }
            seen[item] = true;
                        yield return item;
        }
    }

    /// <summary>
    /// Both bounds are inclusive: Range(2, 4) yields 2, 3, 4, and an end below start yields
    /// nothing.
    /// </summary>
    public static IEnumerable<int> Range(int start, int end) {
        for (int value=start; value <= end; value++) {
            yield return value;
        }
    }

    /// <summary>
    /// The slot is value minus start, so for 3..5 the array has (5 - 3) + 1 = 3 slots, filled with
    /// generator(3), generator(4) and generator(5) at 0..2.
    /// </summary>
    public static T1[] Generate<T1>(int start, int end, Transform<int, T1> generator) {
        if ((end < start)) {
            return new T1[] {
                    };
        }
        T1[] result = new T1[(end - start) + 1];
        for (int value=start; value <= end; value++) {
            result[value - start] = generator(value);
        }
        return result;
    }

    /// <summary>
    /// Two null arrays are equal and one null array is not. Elements are compared by position with
    /// the given comparer or the default one.
    /// </summary>
    public static bool ArrayEquals<T1>(T1[] first, T1[] second, IEqualityComparer<T1> comparer = null) {
        if (((first == null) 
        && (second == null))) {
            return true;
        }
        if (((first == null) 
                    || (second == null))) {
            return false;
        }
        if ((first.Length != second.Length)) {
            return false;
        }
        if ((comparer == null)) {
            comparer = EqualityComparer<T1>.Default;
        }
        for (int index=0; (index < second.Length); index++) {
            if ((comparer.Equals(first[index], second[index]) == false)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Byte form that compares values directly with != instead of going through an equality
    /// comparer.
    /// </summary>
    public static bool ArrayEquals(byte[] first, byte[] second) {
        if (((first == null) 
        && (second == null))) {
            return true;
        }
        if (((first == null) 
        || (second == null))) {
            return false;
        }
        if ((first.Length != second.Length)) {
            return false;
        }
        for (int index=0; index < second.Length; index++) {
            if ((first[index] != second[index])) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Naive search that tries every start offset and returns the first full match. When the
    /// pattern is longer than the data the bound is negative and -1 comes back; an empty pattern
    /// matches at 0.
    /// </summary>
    public static int IndexOfSequence(byte[] data, byte[] pattern) {
        for (int offset=0; offset <= (data.Length 
                    - pattern.Length); offset++) {
            bool matches = true;
            for (int index=0; index < pattern.Length; index++) {
                if ((data[offset + index] != pattern[index])) {
                    matches = false;
                    break;
                }
            }
            if (matches) {
                return offset;
            }
        }
        return -1;
    }

    /// <summary>
    /// Replays a single change event from an observable collection onto target, converting each new
    /// item with converter. Target must already match the source position for position, because the
    /// event's indices are applied to it directly.
    /// </summary>
    public static void ApplyCollectionChange<T1, T2>(ObservableCollection<T1> source, NotifyCollectionChangedEventArgs args, IList<T2> target, Func<T1, T2> converter) {
        int index = 0;
        switch (args.Action) {
            case NotifyCollectionChangedAction.Add:
                // New items go in one after another from the starting index, which keeps their
                // order from the event.
                index = args.NewStartingIndex;
                foreach (T1 item in args.NewItems.OfType<T1>()) {
                    target.Insert(index++, converter(item));
                }
                break;
            case NotifyCollectionChangedAction.Remove:
                // Removes from the last old index back to the first so earlier indices do not
                // shift; a start of 2 with 3 items removes 4, 3 and then 2.
                index = args.OldStartingIndex + args.OldItems.Count - 1;
                for (;index >= args.OldStartingIndex; index--)
                    target.RemoveAt(index);
                break;
            case NotifyCollectionChangedAction.Replace:
                index = 0;
                for (;index < args.NewItems.Count; index++)
                    target[args.OldStartingIndex + index] = converter((T1)args.NewItems[index]);
                break;
            case NotifyCollectionChangedAction.Move: {
                // Only single-item moves are handled; any other count throws.
                if (args.OldItems.Count !=  1)
                    throw new Exception("Moving multiple items is not implemented");
                var observableTarget = target as ObservableCollection<T2>;
                if (observableTarget != null) {
                    // An observable target moves its own item so that it raises a single Move
                    // event, and the method returns here.
                    observableTarget.Move(args.OldStartingIndex, args.NewStartingIndex);
                    return;
                }
                // Removing first and then inserting at the new index gives the same final order as
                // ObservableCollection.Move.
                var movedItem = target[args.OldStartingIndex];
                target.RemoveAt(args.OldStartingIndex);
                index = args.NewStartingIndex;
                target.Insert(index, movedItem);
                break;
            }
            case NotifyCollectionChangedAction.Reset:
                target.Clear();
                break;
        }
    }
    
    /// <summary>
    /// Returns null only when both arrays are null; a single null array acts as empty, so the
    /// result is a copy of the other one.
    /// </summary>
    public static T1[] JoinArrays<T1>(T1[] first, T1[] second) {
        if (((first == null) 
        && (second == null))) {
            return null;
        }
        int firstLength = ((first == null) 
                    ? 0
                    : first.Length);
        int secondLength = ((second == null) 
                    ? 0
                    : second.Length);
        T1[] result = new T1[(firstLength + secondLength)];
        if ((firstLength != 0)) {
            first.CopyTo(result, 0);
        }
        if ((secondLength != 0)) {
            second.CopyTo(result, firstLength);
        }
        return result;
    }

    /// <summary>
    /// The bool is true exactly when the values differ, and result holds the CompareTo sign.
    /// </summary>
    public static bool TryCompare(ulong first, ulong second, out Int32 result) {
        result = first.CompareTo(second);
        return (result != 0);
    }

    public static bool TryCompare(bool first, bool second, out Int32 result) {
        if ((first == second)) {
            result = 0;
        }
        else {
            // True orders before false here: (true, false) gives -1 and (false, true) gives 1.
            result = (first 
                        ? -1
                        : 1);
        }
        return (result != 0);
    }

    public static T1[] ConcatArrays<T1>(params T1[][] arrays) {
        // The total length is summed first so that every array is copied once into a single
        // allocation.
        T1[] result = new T1[arrays.Sum(array => array.Length)];
        int offset=0;
        foreach (T1[] array in arrays) {
            Array.Copy(array, 0, result, offset, array.Length);
            offset += array.Length;
        }
        return result;
    }

    /// <summary>
    /// Counts the equal pairs at the same positions and stops at the end of the shorter sequence;
    /// [1,2,3] against [1,5,3,4] gives 2.
    /// </summary>
    public static int CountMatchingPositions<T1>(IEnumerable<T1> first, IEnumerable<T1> second) {
        using (IEnumerator<T1> firstEnumerator = first.GetEnumerator()) {
            using (IEnumerator<T1> secondEnumerator = second.GetEnumerator()) {
                int count=0;
                // Because of the short-circuit, the second enumerator is not advanced once the
                // first one is done.
                for (;(firstEnumerator.MoveNext() && secondEnumerator.MoveNext()); ) {
                    if (EqualityComparer<T1>.Default.Equals(firstEnumerator.Current, secondEnumerator.Current)) {
                        count++;
                    }
                }
                return count;
            }
        }
    }

    /// <summary>
    /// Unlike ConcatAll, a null params array is not checked here; only null entries inside it are
    /// skipped.
    /// </summary>
    public static IEnumerable<T1> Concat<T1>(params IEnumerable<T1>[] sources) {
        foreach (IEnumerable<T1> source in sources) {
            if (source == null) {
                continue;
            }
            foreach (T1 item in source) {
                yield return item;
            }
        }
    }




    /// <summary>
    /// Plays the role of Func&lt;T1, T2&gt;; being nested, it is written SequenceHelpers.Transform
    /// outside this class.
    /// </summary>
    public delegate T2 Transform<T1, T2>(T1 value);

    public delegate void ItemAction<T1>(T1 item);

    public delegate T1 Producer<T1>();
}
