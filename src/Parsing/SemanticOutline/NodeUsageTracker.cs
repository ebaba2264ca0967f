using System;
using System.Collections.Generic;
using MeldeTia.Text;

// The diff edits attached to one outline node, with the lines (or characters) each adds and removes;
// described as " (+added, -removed)" next to the node.
public class NodeUsageTracker
{
	readonly Dictionary<object, KeyValuePair<int, int>> _Usages = new Dictionary<object, KeyValuePair<int, int>>();
	int _Added, _Removed;

	public event EventHandler Changed;

	public bool HasUsages => _Usages.Count > 0;

	public void AddUsage(object patch, int added, int removed)
	{
		KeyValuePair<int, int> previous;
		_Usages.TryGetValue(patch, out previous);
		_Usages[patch] = new KeyValuePair<int, int>(previous.Key + added, previous.Value + removed);
		_Added += added;
		_Removed += removed;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public ColoredTextBlockCollection GetDescription()
	{
		return CaretOutlineController.BuildDiffSummary(_Added, _Removed);
	}
}
