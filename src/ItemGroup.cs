using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class ItemGroup
	{
		public readonly string Name;
		public readonly ToggleState2 Context;
		/// <summary>
		/// Returns a new copy on every call.
		/// </summary>
		public RangedMessage[] Items { get { return items.ToArray(); } }

		private readonly List<RangedMessage> items=new List<RangedMessage>();

		public EventRaiser<ItemGroup, LineEventArgs, ToggleState3> Subscriptions = new EventRaiser<ItemGroup, LineEventArgs, ToggleState3>();
		public event EventHandler<ItemsAddedEventArgs> ItemsAdded;

		public ItemGroup(string name, ToggleState2 context)
		{
			Name = name;
			Context = context;
		}

		public ItemGroup(string name, ToggleState2 context, IEnumerable<RangedMessage> initialItems) :this(name,context)
		{
			// Initial items never raise ItemsAdded.
			items.AddRange(initialItems.ToList());
		}

		public void AddItems(RangedMessage[] newItems)
		{
			// Null or empty input raises no event.
			if (newItems.IsNullOrEmpty())
				return;

			// StartIndex is the index of the first new item. With 3 existing items, 2 new ones
			// give StartIndex 3.
			var startIndex = items.Count;
			items.AddRange(newItems);

			ItemsAdded?.Invoke(this, new ItemsAddedEventArgs(startIndex, newItems));
		}

		public class ItemsAddedEventArgs : EventArgs
		{
			public readonly int StartIndex;

			public readonly RangedMessage[] AddedItems;

			public ItemsAddedEventArgs(int startIndex, RangedMessage[] addedItems)
			{
				StartIndex = startIndex;
				AddedItems = addedItems;
			}
		}
	}
