/*
 * Holds a reference and raises ValueChanged each time SetValue actually replaces it, with the
 * BuildKind mode deciding whether a call may replace or clear it.
 */
using System;

public class ValueHolder<T1> where T1 : class
{
	T1 _val;
	public T1 Value
	{
		get
		{
			return _val;
		}
		private set
		{
			_val = value;
		}
	}

	public event Action<T1> ValueChanged;

	public void SetValue(BuildKind mode, T1 newValue)
	{
		// Comparisons are by reference because T1 is a class. Release with the current value
		// clears it to null; otherwise an equal value or a non-default mode returns early, unless
		// the mode is Profile and nothing is stored yet.
		if (this.Value == newValue && mode == BuildKind.Release)
			newValue = default(T1);
		else if (this.Value == newValue || mode != default(BuildKind))
		{
			if (mode != BuildKind.Profile || this.Value != null)
				return;
		}
		if (newValue != this.Value)
		{
			this.Value = newValue;
			ValueChanged?.Invoke(newValue);
		}
	}
}
