/*
 * Lazily fills slots, calling the constructor only while a slot holds null, so a constructor that
 * returns null is called again next time.
 */
using System;
using MeldeTia.Collections;

public class CompactArrayCache<T> : CompactArray<T> where T:class 
{
	public CompactArrayCache(int rangeSize = 1024, int initialRangeCount = 4, int rangeGrowthRate  = 3)
		: base(rangeSize, initialRangeCount, rangeGrowthRate)
	{
	}

	public T GetOrCreate(int index, Func<int, T> constructor)
	{
		ProvideSlot(index);
		if (_Data[index] == null) 
		{
			_Data[index] = constructor(index);
		}
		return _Data[index];
	}
}
