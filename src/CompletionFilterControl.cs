/*
 * Caches one search result for a completion list and reports how it differs from the result the
 * caller last showed. ComputeFilter reuses the cached result unless the filter text or Options
 * changed, then compares its items with the remembered ones. Callers pass the result they display
 * to RememberFilter, which sets the baseline for the next comparison. The toggle and category
 * buttons built by GetFilterButtons write straight into Options, so any change makes the next
 * ComputeFilter search again.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa.Editor.Suggestions;

public class CompletionFilterControl : IDisposable
{
	/// <summary>
	/// This is a mutable struct field. Buttons change its members in place, and ComputeFilter
	/// compares it with the options stored in the cached result.
	/// </summary>
	public CompletionEngine.CompletionOptions Options;
	public readonly CompletionEngine Provider;
	bool _SuggestOnTyping;
	bool _IsDisposed;
	/// <summary>
	/// Holds the last result from SearchWithFallback. Its Options can differ from Options when the
	/// fallback cleared the categories.
	/// </summary>
	CompletionEngine.CompletionResult _Compiled;
	/// <summary>
	/// Holds the result last passed to RememberFilter. Its Items is null until the first call.
	/// </summary>
	CompletionEngine.CompletionResult _Remembered;

	public ITreeNode Source
	{
		get { return Provider.Source; }
	}

	public ILogger Logger
	{
		get { return Provider.Logger; }
	}

	public CompletionFilterControl(CompletionEngine provider)
	{
		Options = CompletionEngine.CompletionOptions.Default;
		Provider = provider;
	}

	public bool SuggestOnTyping
	{
		get { return _SuggestOnTyping; }
		set { _SuggestOnTyping = value; }
	}

	public ICategoryFilterButton[] GetFilterButtons(bool typing)
	{
		return CategoryFilterFactory.CreateButtons(this, typing);
	}

	public event EventHandler Disposed;

	public bool IsDisposed
	{
		get { return _IsDisposed; }
		private set { _IsDisposed = value; }
	}

	public virtual void Dispose()
	{
		IsDisposed = true;
		Disposed?.Invoke(this, EventArgs.Empty);
	}

	public FilterResult ComputeFilter(string filter)
	{
		// Searches again when nothing is cached, when the text differs, or when Options no longer
		// equals the options the cached result was built with.
		if (_Compiled.Items == null || _Compiled.FilterText != filter || !_Compiled.Options.Equals(Options))
			_Compiled = Provider.SearchWithFallback(filter, Options);

		bool shouldReset = false;
		// ShouldReset is set when the cached items were found with no category filter while
		// Options still asks for one, which is what follows a fallback search.
		// FastCompletionControl then clears Options.Categories as well.
		if (!_Compiled.Items.IsNullOrEmpty() && !_Compiled.Options.IsFiltered && Options.IsFiltered)
			shouldReset = true;

		bool itemsChanged = false;
		// The counts are nullable, so a missing list differs from an empty one. When the counts
		// match, struct Equals compares each pair's index and kind field by field.
		int? newCount = _Compiled.Items?.Count;
		int? oldCount = _Remembered.Items?.Count;
		if (newCount != oldCount)
			itemsChanged = true;
		else
			for (int i = 0; i < _Compiled.Items.Count; i++)
			{
				if (!_Remembered.Items[i].Equals(_Compiled.Items[i]))
				{
					itemsChanged = true;
					break;
				}
			}
		return new FilterResult(_Compiled, itemsChanged, shouldReset);
	}

	/// <summary>
	/// The next ComputeFilter reports ItemsChanged relative to the result stored here.
	/// </summary>
	public void RememberFilter(FilterResult result)
	{
		_Remembered = result.Result;
	}

	static class CategoryFilterFactory
	{
		static string WithShowPrefix(string s, bool show)
		{
			if (show)
				s = "Show " + s;
			return s;
		}

		/// <summary>
		/// Builds five fixed toggles and then one category button for each sibling of Source. In
		/// typing mode the labels are shorter and drop the "Show" wording.
		/// </summary>
		public static ICategoryFilterButton[] CreateButtons(CompletionFilterControl control, bool typing)
		{
			// The accessibility toggle is reversed outside typing mode, so "Show inaccessible
			// members" is checked while HideInaccessible is false.
			List<ICategoryFilterButton> buttons = new List<ICategoryFilterButton>
			{
				new ToggleFilterButton(control, typing? "suggestion popup when typing" : "Suggest names as you type them", 'q', SpecialCategoryIcon.Event, s => s.SuggestOnTyping, (s, v) => s.SuggestOnTyping = v, false),
				new ToggleFilterButton(control, WithShowPrefix(@"non-inherited members first", !typing), 'i', SpecialCategoryIcon.UpOrange, s => s.Options.NonInheritedFirst, (s, v) => s.Options.NonInheritedFirst = v, false),
				new ToggleFilterButton(control,  typing ? "compatible items" : "Show members with compatible types first", 'z', SpecialCategoryIcon.GreenLED, s => s.Options.CompatibleFirst, (s, v) => s.Options.CompatibleFirst = v, false),
				new ToggleFilterButton(control, typing ? "items matching typed text" : "Filter suggestions based on typed text", 'h', SpecialCategoryIcon.Filter, s => s.Options.RequireMatch, (s, v) => s.Options.RequireMatch = v, false),
				new ToggleFilterButton(control, typing ? "accessible items" : "Show inaccessible members", 'a', SpecialCategoryIcon.Lock, s => s.Options.HideInaccessible, (s, v) => s.Options.HideInaccessible = v, !typing),
			};

			foreach (IUnitInfo c in control.Source.Siblings.EnsureNotNull())
				buttons.Add(new CategoryOptionButton(control, c, !typing));
			return buttons.ToArray();
		}

		/// <summary>
		/// Presents a getter and setter pair on the control as a check box, with _reverseValue
		/// flipping the value in both directions.
		/// </summary>
		class ToggleFilterButton : ICategoryFilterButton
		{
			readonly CompletionFilterControl _control;
			readonly Func<CompletionFilterControl, bool> _getter;
			readonly Action<CompletionFilterControl, bool> _setter;
			readonly bool _reverseValue;
			readonly Enum _icon;
			readonly string _text;
			object _tag;
			readonly char _accessKey;

			public ToggleFilterButton(CompletionFilterControl control, string text, char accessKey, Enum icon, Func<CompletionFilterControl, bool> getter, Action<CompletionFilterControl, bool> setter, bool reverseValue = false)
			{
				_control = control;
				_icon = icon;
				_text = text;
				_accessKey = accessKey;
				_getter = getter;
				_setter = setter;
				_reverseValue = reverseValue;
			}

			/// <summary>
			/// Works as an XOR: with reverse true, a stored false shows as checked, and checking it
			/// stores false.
			/// </summary>
			bool ApplyReverse(bool v)
			{
				return v != _reverseValue;
			}

			public Enum Icon
			{
				get { return _icon; }
			}

			public string Text
			{
				get { return _text; }
			}

			public bool IsChecked
			{
				get { return ApplyReverse(_getter(_control)); }
				set
				{
					// Setting the value already shown does not call the setter.
					if (value == ApplyReverse(_getter(_control)))
						return;
					_setter(_control, ApplyReverse(value));
				}
			}

			public object Tag
			{
				get { return _tag; }
				set { _tag = value; }
			}

			public char AccessKey
			{
				get { return _accessKey; }
			}

			public bool IsVisible
			{
				get { return true; }
			}
		}

		/// <summary>
		/// Toggles the bits of one sibling's Code within Options.Categories.
		/// </summary>
		class CategoryOptionButton : ICategoryFilterButton
		{
			readonly CompletionFilterControl _control;
			readonly IUnitInfo _unit;
			readonly bool _showPrefix;
			uint _mask;
			object _tag;

			public CategoryOptionButton(CompletionFilterControl control, IUnitInfo unit, bool showPrefix)
			{
				_control = control;
				_unit = unit;
				_showPrefix = showPrefix;
				_mask = unit.Code;
			}

			public Enum Icon
			{
				get { return _unit.Kind; }
			}

			public string Text
			{
				get { return (_showPrefix ? "Show " : "") + _unit.Symbol; }
			}

			public char AccessKey
			{
				get { return _unit.Separator; }
			}

			public bool IsChecked
			{
				get
				{
					// With the default uint.MaxValue every category shows as checked, and after
					// Categories is cleared to 0 none of them do.
					return (_control.Options.Categories & _mask) != 0;
				}
				set
				{
					if (value == IsChecked)
						return;
					// Clearing one bit from uint.MaxValue leaves all other bits set, so unchecking
					// a single category turns on filtering for the rest.
					if (value)
						_control.Options.Categories |= _mask;
					else
						_control.Options.Categories &= ~_mask;
				}
			}

			public object Tag
			{
				get { return _tag; }
				set { _tag = value; }
			}

			public bool IsVisible
			{
				// The button is visible only when the cached search met an entry whose weight
				// shares a bit with this category.
				get { return (_control._Compiled.CategoryMask & _mask) != 0; }
			}
		}
	}

	/// <summary>
	/// Holds a position in Result.Items and whether it was requested. Match returns a no-index
	/// result when the position is out of range.
	/// </summary>
	public struct SelectedItem
	{
		public readonly int Index;
		public readonly bool IsRequested;
		public readonly CompletionEngine.CompletionResult Result;

		public CompletionEngine.MatchResult Match
		{
			get
			{
				if (Result.Items != null && Index >= 0 && Index < Result.Items.Count)
					return Result.Items[Index];
				else
					return new CompletionEngine.MatchResult(-1, CompletionEngine.MatchType.None);
			}
		}

		public SelectedItem(CompletionEngine.CompletionResult result, int index, bool isRequested)
		{
			Index = index;
			IsRequested = isRequested;
			Result = result;
		}

		public SelectedItem WithIndex(int newIndex)
		{
			// A moved cursor is never marked as requested.
			return new SelectedItem(Result, newIndex, false);
		}
	}

	public struct FilterResult
	{
		public readonly bool ItemsChanged;
		public readonly bool ShouldReset;
		public CompletionEngine.CompletionResult Result;

		public SelectedItem Cursor
		{
			// The cursor starts at the engine's selection and is marked as requested when the best
			// match was not a prefix.
			get { return new SelectedItem(Result, Result.SelectedIndex, !Result.IsPrefix); }
		}

		public FilterResult(CompletionEngine.CompletionResult result, bool itemsChanged, bool shouldReset)
		{
			Result = result;
			ItemsChanged = itemsChanged;
			ShouldReset = shouldReset;
		}
	}
}
