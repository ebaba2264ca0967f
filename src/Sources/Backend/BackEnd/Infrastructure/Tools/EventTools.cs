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

	public void SetValue(BuildKind PC, T1 Value)
	{
		if (this.Value == Value && PC == BuildKind.Release)
			Value = default(T1);
		else if (this.Value == Value || PC != default(BuildKind))
		{
			if (PC != BuildKind.Profile || this.Value != null)
				return;
		}
		if (Value != this.Value)
		{
			this.Value = Value;
			ValueChanged?.Invoke(Value);
		}
	}
}
