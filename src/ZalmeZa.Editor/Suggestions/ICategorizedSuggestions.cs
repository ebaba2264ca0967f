/*
 * Defines the contract for a category filter button and a set of special category icons.
 */
using System;
using Dravidor.ObjectSystem;

namespace ZalmeZa.Editor.Suggestions
{
	public interface ICategoryFilterButton
	{
		Enum Icon { get; }
		string Text { get; }
		char AccessKey { get; }
		bool IsChecked { get; set; }
		object Tag { get; set; }

		bool IsVisible { get; }
	}

	[Setting(@"Editor/Code Suggestions", 0)]
	public enum SpecialCategoryIcon
	{
		/// <summary>
		/// None is 0, so it is the value of an unset icon.
		/// </summary>
		None, File, Folder, Bulb, Reference, Warning, Snippet, Package, Event, UpOrange, GreenLED, Filter, Lock
	}
}
