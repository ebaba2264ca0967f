/*
 * Carries a snapshot of the toggled nodes and applies a single shared check state to all nodes of
 * a given type.
 */
using System;
using System.Linq;

public class ItemsToggleEventArgs : EventArgs
{
	public readonly INamedNode[] Items;
	public ItemsToggleEventArgs(System.Collections.Generic.IEnumerable<INamedNode> selectedItems)
	{
		Items = selectedItems.ToArray();
	}

	/// <summary>
	/// The new state is the negation of the first non-null state, or true if all are null; nothing
	/// happens when no item is a T. Example: states null, true, false set all three to false.
	/// </summary>
	public void ApplyToggle<T>(Func<T, bool?> getState, Action<T, bool?> performToggle) where T : class
	{
		var checkedNodes = Items.OfType<T>().ToArray();
		if (!checkedNodes.Any())
			return;

		bool check = true;
		foreach (var node in checkedNodes)
		{
			var state = getState(node);
			if (state != null)
			{
				check = !state.Value;
				break;
			}
		}

		foreach (var node in checkedNodes)
			performToggle(node, check);

	}
}
