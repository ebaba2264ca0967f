/*
 * Text filter used by the combo box. Every FilterText assignment raises change notification and
 * FilterChanged, even when the value is unchanged. Matches is a case-insensitive substring test on
 * ToString.
 */
using System;

public class TextFilter2 : NotifyingModel, IFocusable
{
	string _Text;
	public string FilterText
	{
		get => _Text;
		set
		{
			_Text = value;
			RaisePropertyChanged(nameof(FilterText));
			FilterChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool Matches(object target)
	{
		string text = FilterText;
		if (string.IsNullOrEmpty(text))
			return true;
		if (target == null)
			return false;
		// For example, "pl" matches "Apple". A null ToString yields false.
		return target.ToString()?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
	}

	public void Clear()
	{
		FilterText = null;
	}

	public bool IsEmpty => string.IsNullOrEmpty(FilterText);
	public event EventHandler FilterChanged;
}
