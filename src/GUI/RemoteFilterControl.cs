/*
 * Applies a text filter to a tree view in two stages. Each change re-runs the node rules at once
 * through Refresh. When Delay is positive, a polling timer later hides nodes once the text has
 * stopped changing for Delay milliseconds. The handle returned by HideMatching is passed back in
 * on the next call and disposed when the filter is cleared. EnumValueFilter also pushes the
 * current matcher and an enum value to every colored node so they can highlight matches.
 */
using System;
using System.Linq;
using System.Windows.Threading;

public partial class ThrottledFilter<T1> : MatchingFilterBase
{
	protected readonly Dispatcher dispatcher;

	protected readonly TreeItemView source;
	protected readonly Func<T1, IFilterMatcher, LogLevel2> matchFunc;
	protected readonly Func<T1, LogLevel2> keyFunc;
	protected readonly Func<T1, LogLevel2> fallbackFunc;
	private readonly bool _UseDeferredInvocation;

	private DispatcherTimer _CompletionTimer;
	private DateTime _ItemUpdateStart;
	int _CompletionDelay;
	private IDisposable _HiddenNodes;

	protected readonly LogLevel2 DefaultLevel = LogLevel2.Medium;

	public ThrottledFilter(TreeItemView source,
		Func<T1, IFilterMatcher, LogLevel2> matchFunc,
		Func<T1, LogLevel2> keyFunc = null,
		bool useDeferredInvocation = true,
		Func<T1, LogLevel2> fallbackFunc = null) : base(null)
	{
		// The timer is bound to this dispatcher, so its ticks run on the thread that built the
		// filter.
		dispatcher = Dispatcher.CurrentDispatcher;

		this.source = source;
		this.matchFunc = matchFunc;
		this.keyFunc = keyFunc;
		this.fallbackFunc = fallbackFunc;
		_UseDeferredInvocation = useDeferredInvocation;
	}

	public int Delay
	{
		get => _CompletionDelay;
		set => _CompletionDelay = value;
	}

	protected override void OnFilterChanged()
	{
		base.OnFilterChanged();
		Refresh();
		if (Delay > 0)
		{
			if (Matcher == null)
			{
				ActionDisposable.Dispose(ref _HiddenNodes);
				if (_CompletionTimer != null)
				{
					_CompletionTimer.IsEnabled = false;
					_CompletionTimer = null;
				}
			}
			else
			{
				// Later changes only move _ItemUpdateStart forward, so the deadline restarts with
				// each keystroke while one 200 ms timer keeps polling.
				if (_CompletionTimer == null)
					_CompletionTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.ContextIdle, _CheckForCompletion, dispatcher) { IsEnabled = true };
				_ItemUpdateStart = DateTime.Now;
			}
		}
	}

	void _CheckForCompletion(object sender, EventArgs e)
	{
		if (Delay == 0)
			return;

		// Example: with Delay 500 and the last change 300 ms after the timer started, the 800 ms
		// tick is not yet past the deadline, so hiding happens on the 1000 ms tick.
		if ((DateTime.Now - _ItemUpdateStart).TotalMilliseconds > Delay)
		{
			if (Matcher != null && matchFunc != null)
				_HiddenNodes = source.HideMatching(ShouldHideNode, _HiddenNodes);
			if (_CompletionTimer != null)
			{
				_CompletionTimer.IsEnabled = false;
				_CompletionTimer = null;
			}
		}
	}

	/// <summary>
	/// Picks the ApplyRules overload from the optional delegates given: with fallbackFunc also the
	/// replace step, with only keyFunc evaluate and modify, otherwise evaluate alone.
	/// </summary>
	public virtual void Refresh()
	{
		if (fallbackFunc != null)
			source.ApplyRules(EvaluateNode, ModifyNode, ReplaceNode);
		else if (keyFunc != null)
			source.ApplyRules(EvaluateNode, ModifyNode);
		else
			source.ApplyRules(EvaluateNode, false);
	}

	public event Action<IFilterMatcher> FilterApplied;
}

public class EnumValueFilter<T1> : ThrottledFilter<T1> where T1 : ColoredBlocksViewModel
{
	private Type _EnumType;
	private int _EnumValue;

	public EnumValueFilter(TreeItemView source, object enumValue, Func<T1, LogLevel2> keyFunc = null, Func<T1, LogLevel2> fallbackFunc = null)
		: base(source, (item, matcher) => item.GetAvailability(matcher), keyFunc, true, fallbackFunc)
	{
		_EnumType = enumValue.GetType();
		// Stored as an int, the same form HighlightEnum passes to Highlight.
		_EnumValue = Convert.ToInt32(enumValue);
	}

	public override void Refresh()
	{
		base.Refresh();
		var matcher = Matcher;
		// Runs after the base rules so each node gets the current matcher, which is null once the
		// filter is cleared.
		foreach (ColoredBlocksViewModel item in source.AllNodes().OfType<ColoredBlocksViewModel>())
			item.SetSource(matcher, _EnumType, _EnumValue);
	}
}
