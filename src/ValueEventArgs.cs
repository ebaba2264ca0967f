/*
 * Event arguments carrying a value together with the source it came from.
 */
using System;

public class ValueEventArgs<T> : EventArgs
{
	private readonly T _value;
	private readonly IValueSource _source;

	public ValueEventArgs(T value, IValueSource source)
	{
		_value = value;
		_source = source;
	}

	public T Value => _value;

	public IValueSource Source => _source;
}
