/*
 * Keeps a list of named, toggleable filters over items of type TItem and reports whether an item
 * passes them. Adding, clearing or toggling a filter raises FilterChanged first and then
 * recomputes Summary, so FilterChanged handlers that read Summary still see the previous text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dravidor.GUI.WPF.Controls.Specialized;

public class CategoryFilterCollection<TItem, TIcon> : NotifyingModel, ICategoryBasedFilterCollection
{

	private List<FilterItem> _Filters = new List<FilterItem>();
	public CategoryFilterCollection(string displayNameHint = "types") 
	{
		_DisplayNameHint = displayNameHint;
	}

	private void UpdateProperties()
	{
		FilterChanged?.Invoke(this, EventArgs.Empty);
		// Counts the filters not explicitly disabled. With three filters, one of them disabled,
		// and the default hint, this gives "2/3 types".
		Summary = string.Format("{0}/{1} {2}", Filters.Where(f => f.IsEnabled != false).Count(), _Filters.Count, _DisplayNameHint);
	}

	public ICategoryBasedFilter[] Filters => _Filters.ToArray();

	public event EventHandler FilterChanged;

	private readonly string _DisplayNameHint;

	private string _Summary;
	public string Summary
	{
		get => _Summary;
		private set
		{
			_Summary = value;
			RaisePropertyChanged(nameof(Summary));
		}
	}

	public virtual ICategoryBasedFilterCommand[] GlobalCommands => null;

	public void Clear()
	{
		_Filters.Clear();
		RaisePropertyChanged(nameof(Filters));
		UpdateProperties();
	}

	public void AddFilter(string name, TIcon icon, Predicate<TItem> predicate)
	{
		_Filters.Add(new FilterItem(this, name, icon, predicate));
		RaisePropertyChanged(nameof(Filters));
		UpdateProperties();
	}

	public void AddFilter<T>(string name, TIcon icon, T customDataObject, Func<TItem, T, bool> predicate)
	{
		_Filters.Add(new FilterItem(this, name, icon, item => predicate(item, customDataObject)));
		RaisePropertyChanged(nameof(Filters));
		UpdateProperties();
	}

	/// <summary>
	/// An item passes if any enabled filter accepts it. A filter without a predicate accepts
	/// everything, and with no filters or all of them disabled the result is false. For example,
	/// filters A (enabled, rejects), B (disabled) and C (enabled, null predicate) give true through
	/// C.
	/// </summary>
	public bool Matches(TItem item)
	{
		foreach (var filter in _Filters)
		{
			if (filter.IsEnabled == false)
				continue;
			if (filter.Predicate?.Invoke(item) ?? true)
				return true;
		}
		return false;
	}

	private class FilterItem : NotifyingModel, ICategoryBasedFilter
	{
		CategoryFilterCollection<TItem, TIcon> _Parent;
		TIcon _Icon;
		public readonly Predicate<TItem> Predicate;

		public string Name => _Name;
		private readonly string _Name;
		private readonly int _Indent;

		private bool? _IsEnabled = true;
		public bool? IsEnabled
		{
			get => _IsEnabled;
			// Any value other than true, including null, disables the filter.
			set => SetEnabled(value == true, true);
		}

		public FilterItem(CategoryFilterCollection<TItem, TIcon> parent, string name, TIcon icon, Predicate<TItem> predicate)
		{
			_Parent = parent;
			_Name = name;
			_Icon = icon;
			Predicate = predicate;
		}

		public object Icon => _Icon;

		public int Indent => _Indent;

		public void SetEnabled(bool value, bool notify = false)
		{
			_IsEnabled = value;
			RaisePropertyChanged(nameof(IsEnabled));
			_Parent.UpdateProperties();
		}
	}
}
