/*
 * Dictionary that enumerates keys and values in first-insertion order by keeping a key list beside
 * a hash dictionary.
 */
using System.Collections;
using System.Collections.Generic;

public class OrderedDictionary<TKey, TValue>:IEnumerable<KeyValuePair<TKey, TValue>>
{
	readonly Dictionary<TKey, TValue> _Dict;
	readonly List<TKey> _Keys = new List<TKey>();
	public OrderedDictionary(IEqualityComparer<TKey> keyComparer = null)
	{
		if(keyComparer == null)
			_Dict = new Dictionary<TKey, TValue>();
		else
			_Dict = new Dictionary<TKey, TValue>(keyComparer);
	}
	public TValue this[TKey key]
	{
		// Throws KeyNotFoundException for a missing key, as Dictionary does.
		get { return _Dict[key]; }
		set
		{
			// Only new keys join the list, so overwriting a value keeps the key's original
			// position and adds no duplicate to enumeration.
			if(!_Dict.ContainsKey(key))
				_Keys.Add(key);
			_Dict[key] = value;

		}
	}
	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
	{
		foreach(var key in _Keys)
			yield return new KeyValuePair<TKey, TValue>(key, _Dict[key]);
	}
	public bool TryGetValue(TKey key, out TValue value) => _Dict.TryGetValue(key, out value);

	public IEnumerable<TValue> Values
	{
		get
		{
			foreach(var key in _Keys)
			{
				TValue rv;
				if(!_Dict.TryGetValue(key, out rv))
					continue;
				yield return rv;
			}
		}
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	public int Count => _Dict.Count;
}
