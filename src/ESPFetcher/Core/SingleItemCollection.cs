using System.Collections;
using System.Collections.Generic;

namespace MeldeTia.Tools
{
	// A read-only list of exactly one item (a line that is one token, ...), without allocating an array.
	public class SingleItemCollection<T> : IReadOnlyList<T>
	{
		readonly T _Item;

		public SingleItemCollection(T item)
		{
			_Item = item;
		}

		public int Count => 1;

		public T this[int index] => index == 0 ? _Item : throw new System.ArgumentOutOfRangeException(nameof(index));

		public IEnumerator<T> GetEnumerator()
		{
			yield return _Item;
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
