/*
 * Keeps a source array and a filtered copy. The copy is recomputed whenever the source, its order,
 * the Filter predicate or the text filter changes, and each new FilteredItems is announced through
 * PropertyChanged.
 */
using MeldeTia.Tools;
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.GUI.WPF.SmartTextEditors;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class FilterableCollection<T1, T2> : MatchingFilterBase, IFilterableLinearCollection<T2> where T1 : T2
{
	T1[] _Items;
	T2[] _FilteredItems;

	public FilterableCollection(Func<T1, IFilterMatcher, bool> predicate, IFilterSuggestionManager sharedSuggestions = null) : base(sharedSuggestions)
	{
		Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
	}

	Func<T1, IFilterMatcher, bool> Predicate;

	private Predicate<T1> _Filter;
	public Predicate<T1> Filter
	{
		get => _Filter;
		set
		{
			_Filter = value;
			Reapply();
		}
	}

	public void SetSource(IEnumerable<T1> items)
	{
		_Items = items.EnsureNotNull().ToArray();
		Reapply();
	}

	public void Sort(Comparison<T1> comparison)
	{
		// Before SetSource has run, _Items is null and stays null, so FilteredItems becomes null
		// too.
		var list = _Items?.ToList();
		list?.Sort(comparison);
		_Items = list?.ToArray();
		Reapply();
	}

	public void Reapply() => ApplyFilter(Matcher);

	protected override void OnFilterChanged()
	{
		base.OnFilterChanged();
		Reapply();
	}

	private void ApplyFilter(IFilterMatcher matcher)
	{
		// With neither a text matcher nor a Filter every item passes; in both branches OfType also
		// drops null items.
		if(matcher == null && Filter == null)
			FilteredItems = _Items?.OfType<T2>().ToArray();
		else
			FilteredItems = _Items?.ArrayWhere(item => _ItemMatchesRules(item, matcher)).OfType<T2>().ToArray();
	}

	/// <summary>
	/// An item must pass Filter when one is set, and Predicate only when a text matcher exists.
	/// </summary>
	bool _ItemMatchesRules(T1 item, IFilterMatcher matcher)
	{
		if (Filter?.Invoke(item) == false)
			return false;

		if (matcher != null)
		{
			if (Predicate?.Invoke(item, matcher) == false)
				return false;
		}
		return true;
	}

	public T2[] FilteredItems
	{
		get => _FilteredItems;
		private set { _FilteredItems = value; RaisePropertyChanged(nameof(FilteredItems)); }
	}
}
