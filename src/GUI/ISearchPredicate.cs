/*
 * Base for filter controllers that hold the filter text and hand each change to a subclass through
 * OnFilterChanged.
 */
using System;
using Dravidor.GUI.WPF.SmartTextEditors;

/// <summary>
/// The 'Text' filter allows the use of the following operators:
/// ^ = starts with
/// $ - ends with
/// ; = OR
/// - = does not contain
/// </summary>
public abstract class FilterControllerBase : NotifyingModel, IFilterController
{
	string _TextFilter;

	public string TextFilter
	{
		get => _TextFilter;
		set
		{
			_TextFilter = value;
			// Runs before the change notice, so any state a subclass derives from the text is
			// already current when listeners react.
			OnFilterChanged();
			RaisePropertyChanged(nameof(TextFilter));
		}
	}

	protected abstract void OnFilterChanged();

	protected FilterControllerBase(IFilterSuggestionManager suggestions)
	{
		_Suggestions = suggestions;
	}

	readonly IFilterSuggestionManager _Suggestions;
	public IFilterSuggestionManager Suggestions => _Suggestions;

	public virtual void OnEnterPressed()
	{
	}
}

/// <summary>
/// Forwards each new filter text to TextChanged subscribers and has no suggestion manager.
/// </summary>
public class DelegateFilterController : FilterControllerBase
{
	public DelegateFilterController(Action<string> callback = null) : base(null)
	{	if(callback!=null)
			TextChanged+=callback;
	}

	public event Action<string> TextChanged;

	protected override void OnFilterChanged()
	{
		TextChanged?.Invoke(TextFilter);
	}
}
