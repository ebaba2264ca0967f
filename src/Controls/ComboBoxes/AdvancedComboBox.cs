/*
 * Extends ComboBox so that ItemsSource is derived from UnfilteredItemsSource through an IFocusable
 * filter. Changing the source, replacing the filter, or the filter raising FilterChanged all
 * recompute ItemsSource. The filter is cleared whenever the drop-down opens. With TextFilter2,
 * clearing raises FilterChanged and so restores the full list.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
	public class AdvancedComboBox : System.Windows.Controls.ComboBox
	{
		public AdvancedComboBox()
		{
			this.DropDownOpened += AdvancedComboBox_DropDownOpened;
		}

		void AdvancedComboBox_DropDownOpened(object sender, EventArgs e)
		{
			Filter?.Clear();
		}

		public static readonly TypedDependencyProperty<IEnumerable> UnfilteredItemsSourceProperty = PropertyRegistrar<IEnumerable>.Register2<AdvancedComboBox>(nameof(UnfilteredItemsSource), null, RenderOptions2.None2);
		public IEnumerable UnfilteredItemsSource
		{
			get => UnfilteredItemsSourceProperty.Get(this);
			set => UnfilteredItemsSourceProperty.Set(this, value);
		}

		public FrameworkElement PopupHeader { get; set; }
		public FrameworkElement PopupFooter { get; set; }
		public bool LimitPopupWidth { get; set; }
		public static readonly TypedDependencyProperty<IFocusable> FilterProperty = PropertyRegistrar<IFocusable>.Register2<AdvancedComboBox>(nameof(Filter), null, RenderOptions2.None2);
		public IFocusable Filter
		{
			get => FilterProperty.Get(this);
			set => FilterProperty.Set(this, value);
		}

		bool _FilterApplied;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (UnfilteredItemsSourceProperty.IsPropertyKey(e.Property))
				this.ApplyFilter();
            else if (FilterProperty.IsPropertyKey(e.Property))
            {
                // The handler moves from the old filter to the new one, so a replaced filter stops
                // triggering refiltering of this box.
                if (e.OldValue is IFocusable oldFilter)
                    oldFilter.FilterChanged -= Filter_RefilteringRequested;
                if (e.NewValue is IFocusable filter)
                    filter.FilterChanged += Filter_RefilteringRequested;
                this.ApplyFilter();
            }
		}

		private void Filter_RefilteringRequested(object sender, EventArgs e)
		{
			ApplyFilter();
		}

		void ApplyFilter()
		{
			var itemsSource = UnfilteredItemsSource;
			// With no unfiltered source, ItemsSource is left as it was.
			if (itemsSource == null)
				return;
			_FilterApplied = true;
			var selection = SelectedItem;
			var filter = Filter;
            // This is true only when a filter exists and is non-empty. A null or empty filter
            // shows the unfiltered source itself.
            if (filter?.IsEmpty == false) 
				ItemsSource = itemsSource.OfType<object>().Where(a => filter.Matches(a) || a == selection).ToArray();
			else
				ItemsSource = itemsSource;
		}
	}
}
