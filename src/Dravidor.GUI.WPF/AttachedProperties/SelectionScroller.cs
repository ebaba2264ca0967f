/*
 * Attaches scroll-to-selection behaviour to a ListBox, which includes ListView because it derives
 * from ListBox. Setting SelectionScrollMode disposes any ScrollerImpl held in a private attached
 * property. Unless the mode is None, it then stores a new ScrollerImpl, which subscribes to the
 * box's selection, visibility, load and item-generator events. Selection changes, generator
 * changes and the AutoScrolledItem property all go through ScrollItemIntoView. That method records
 * the item as pending and scrolls at once only when the box is visible and not under the mouse.
 * Loaded and IsVisibleChanged later scroll to the pending item.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	// Holds logic for automatically scrolling a ListBox-based control (ListBox/ListView) to selection.
	public class SelectionScroller
	{
		#region Mode attached property
		public static readonly DependencyProperty SelectionScrollModeProperty = DependencyProperty.RegisterAttached("SelectionScrollMode", typeof(SelectionScrollingMode), typeof(SelectionScroller), new PropertyMetadata(SelectionScrollingMode.None, OnScrollSelectionIntoViewChanged));
		public static SelectionScrollingMode GetSelectionScrollMode(DependencyObject aObject) => (SelectionScrollingMode)aObject.GetValue(SelectionScrollModeProperty);
		public static void SetSelectionScrollMode(DependencyObject aObject, SelectionScrollingMode aScroll) => aObject.SetValue(SelectionScrollModeProperty, aScroll);

		static void OnScrollSelectionIntoViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is SelectionScrollingMode)
			{
				var Mode = (SelectionScrollingMode)e.NewValue;
				// Elements that are not a ListBox keep the value but get no scroller.
				if (d is ListBox lb)
				{
					(d.GetValue(AutoScrollerInstanceProperty) as IDisposable)?.Dispose();
					// The old scroller is disposed first so its handlers are detached and one box
					// never has two scrollers reacting to it; mode None leaves the slot empty.
					d.SetValue(AutoScrollerInstanceProperty, Mode == SelectionScrollingMode.None ? null : new ScrollerImpl(lb, Mode));
				}
			}
		}
		#endregion
		#region AutoScroller attached property
		private static readonly DependencyProperty AutoScrollerInstanceProperty = DependencyProperty.RegisterAttached("AutoScrollerInstance", typeof(ScrollerImpl), typeof(SelectionScroller), new PropertyMetadata(null));
		#endregion

		#region AutoScroll with pending selection
		public static readonly DependencyProperty AutoScrolledItemProperty = DependencyProperty.RegisterAttached("AutoScrolledItem", typeof(object), typeof(SelectionScroller), new PropertyMetadata(null, OnAutoScrolledItemChanged));
		public static object GetAutoScrolledItem(DependencyObject aObject) => aObject.GetValue(AutoScrolledItemProperty);
		public static void SetAutoScrolledItem(DependencyObject aObject, object aScroll) => aObject.SetValue(AutoScrolledItemProperty, aScroll);

		/// <summary>
		/// Has an effect only once SelectionScrollMode has created a scroller, and a null item is
		/// ignored here rather than clearing the pending selection; setting the same item again
		/// raises no change and so scrolls nothing.
		/// </summary>
		static void OnAutoScrolledItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue != null && d.GetValue(AutoScrollerInstanceProperty) is ScrollerImpl Scroller)
				Scroller.ScrollItemIntoView(e.NewValue);
		}

		#endregion
		#region Impl
		/// <summary>
		/// Owns the event subscriptions on one ListBox until Dispose; _PendingSelection is the last
		/// requested item.
		/// </summary>
		class ScrollerImpl : IDisposable
		{
			ListBox _Box;
			readonly SelectionScrollingMode _Mode;
			object _PendingSelection;

			public ScrollerImpl(ListBox aBox, SelectionScrollingMode mode)
			{
				_Box = aBox;
				_Mode = mode;
				_Box.SelectionChanged += _Box_SelectionChanged;
				_Box.IsVisibleChanged += _Box_IsVisibleChanged;
				_Box.ItemContainerGenerator.ItemsChanged += ItemContainerGenerator_ItemsChanged;
				_Box.Loaded += _Box_Loaded;
			}


			/// <summary>
			/// Any change reported by the container generator scrolls again to the current
			/// selection, if there is one.
			/// </summary>
			private void ItemContainerGenerator_ItemsChanged(object sender, ItemsChangedEventArgs e)
			{
				if (_Box.SelectedItem != null)
					ScrollItemIntoView(_Box.SelectedItem);
			}

			/// <summary>
			/// Scrolls to the pending item once the box is both loaded and visible.
			/// _PendingSelection is not cleared afterwards, so every later load or show scrolls to
			/// it again.
			/// </summary>
			private void _Box_Loaded(object sender, RoutedEventArgs e)
			{
				if (_Box.IsVisible && _Box.IsLoaded)
				{
					if (_PendingSelection != null)
					{
						DoScrollIntoView(_PendingSelection);
					}
				}
			}
			/// <summary>
			/// Same rule as the Loaded handler: this is where a scroll skipped while the box was
			/// hidden is carried out.
			/// </summary>
			private void _Box_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				if (_Box.IsVisible && _Box.IsLoaded)
				{
					if (_PendingSelection != null)
					{
						DoScrollIntoView(_PendingSelection);
					}
				}
			}

			/// <summary>
			/// The item is always recorded, even when the scroll is skipped because the pointer is
			/// over the box; passing null clears it.
			/// </summary>
			public void ScrollItemIntoView(object item)
			{
				_PendingSelection = item;
				// A scroll skipped while the mouse is over the box is not retried when the mouse
				// leaves, only on a later load or visibility change.
				if (!_Box.IsMouseOver && _Box.IsVisible && item != null)
					DoScrollIntoView(item);
			}

			/// <summary>
			/// Exactly one newly added item becomes the target. Multi-item additions or pure
			/// deselection pass null, which clears the pending item and scrolls nothing.
			/// </summary>
			private void _Box_SelectionChanged(object sender, SelectionChangedEventArgs e)
			{
				if (e.AddedItems?.Count == 1)
				{
					ScrollItemIntoView(e.AddedItems[0]);
				}
				else
				{
					ScrollItemIntoView(null);
				}
			}

			/// <summary>
			/// CenterView first moves the scroll viewer so the item lands mid-viewport. Afterwards,
			/// in every mode, ListBox.ScrollIntoView is the fallback whenever the item's container
			/// is missing or not visible.
			/// </summary>
			void DoScrollIntoView(object item)
			{
				var cont = _Box.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
				if (_Mode == SelectionScrollingMode.CenterView)
				{
					try
					{
						if (_Box.Template.FindName("PART_ScrollViewer", _Box) is ScrollViewer scrollViewer)
						{
							// The arithmetic mixes the item index with the viewer's offset and
							// viewport, so it assumes per-item scroll units. Example: viewport 10
							// and index 23 give firstVisibleIndex 18. An offset of 16 differs by
							// 2, which is not more than 10/4 = 2, so nothing moves; an offset of
							// 12 differs by 6, so it scrolls to 18. Index 3 gives -2, which is
							// clamped to 0.
							var height = (int)scrollViewer.ViewportHeight;
							var index = _Box.Items.IndexOf(item);
							if (index >= 0)
							{
								var firstVisibleIndex = index - (height / 2);
								if (firstVisibleIndex < 0)
									firstVisibleIndex = 0;
								if (Math.Abs((int)scrollViewer.VerticalOffset - firstVisibleIndex) > height / 4)
									scrollViewer.ScrollToVerticalOffset(firstVisibleIndex);
							}
						}
						// The container lookup is retried after the manual scroll when the first
						// lookup found none.
						if (cont == null)
							cont = _Box.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
					}
					catch (Exception ex)
					{
						// Errors are logged and the ScrollIntoView fallback below still runs.
						WindowOrderHost.LogError(ex, "failed to scroll item into view");
					}
				}
				if (cont?.IsVisible != true)
					_Box?.ScrollIntoView(item);
			}

			/// <summary>
			/// Detaches the four handlers attached in the constructor; the mode-change callback
			/// calls this before replacing the scroller.
			/// </summary>
			public void Dispose()
			{
				_Box.SelectionChanged -= _Box_SelectionChanged;
				_Box.IsVisibleChanged -= _Box_IsVisibleChanged;
				_Box.Loaded -= _Box_Loaded;
				_Box.ItemContainerGenerator.ItemsChanged -= ItemContainerGenerator_ItemsChanged;
			}
		}
		#endregion
	}
}
