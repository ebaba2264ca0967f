/*
 * Attached properties that stretch chosen GridView columns of a ListView to fill its width, and
 * that set a margin on the grid's header row. Setting HasAutoSizedColumns to true on a ListView
 * stores a ListViewColumnAutoResizer in a private attached property, and setting it to false
 * disposes that resizer and clears it. The resizer recomputes widths in UpdateListViewLayout after
 * load, size, visibility and presenter size changes: the width that fixed columns leave over is
 * shared among weighted columns in proportion to their AutoSizedColumnWeight. A column whose
 * properties change is held at its width until a timer tick finds the left mouse button released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Dravidor.GUI.Portable.AttachedProperties
{
    public class ListViewColumnResizer
    {
        /// <summary>
        /// Holds the per-ListView resizer, and only OnAutoSizedColumnsChanged sets or clears it.
        /// </summary>
        static readonly DependencyProperty AutoSizeContextProperty = DependencyProperty.RegisterAttached("AutoColumnSizeContext", typeof(object), typeof(ListViewColumnResizer), new PropertyMetadata());
        /// <summary>
        /// The NaN default marks a column as not auto-sized, so it keeps its own width and that
        /// width is taken out of the space shared by the others.
        /// </summary>
        public static readonly DependencyProperty AutoSizedColumnWeightProperty = DependencyProperty.RegisterAttached("AutoSizedColumnWeight", typeof(double), typeof(ListViewColumnResizer), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty HasAutoSizedColumnsProperty = DependencyProperty.RegisterAttached("HasAutoSizedColumns", typeof(bool), typeof(ListViewColumnResizer), new PropertyMetadata(false, OnAutoSizedColumnsChanged));
        /// <summary>
        /// A null value leaves the header row margin as it is.
        /// </summary>
        public static readonly DependencyProperty GridViewHeaderPaddingProperty = DependencyProperty.RegisterAttached("GridViewHeaderPadding", typeof(Thickness?), typeof(ListViewColumnResizer), new PropertyMetadata(null, OnGridViewHeaderPaddingChanged));

        public static double GetAutoSizedColumnWeight(DependencyObject obj)
        {
            return (double)obj.GetValue(AutoSizedColumnWeightProperty);
        }

        public static void SetAutoSizedColumnWeight(DependencyObject obj, double value)
        {
            obj.SetValue(AutoSizedColumnWeightProperty, value);
        }
        public static bool GetHasAutoSizedColumns(DependencyObject obj)
        {
            return (bool)obj.GetValue(HasAutoSizedColumnsProperty);
        }

        public static void SetHasAutoSizedColumns(DependencyObject obj, bool value)
        {
            obj.SetValue(HasAutoSizedColumnsProperty, value);
        }
        public static Thickness? GetGridViewHeaderPadding(DependencyObject obj)
        {
            return (Thickness?)obj.GetValue(GridViewHeaderPaddingProperty);
        }

        public static void SetGridViewHeaderPadding(DependencyObject obj, Thickness? value)
        {
            obj.SetValue(GridViewHeaderPaddingProperty, value);
        }

        /// <summary>
        /// Keeps at most one resizer per ListView: setting true while one exists does nothing, and
        /// non-ListView targets and non-bool values are ignored.
        /// </summary>
        static void OnAutoSizedColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var lv = d as ListView;
            if (lv != null)
            {
                bool enabled;
                if (e.NewValue is bool)
                {
                    enabled = (bool)e.NewValue;
                    if (lv.GetValue(AutoSizeContextProperty) is ListViewColumnAutoResizer ctx)
                    {
                        if (!enabled)
                        {
                            ctx.Dispose();
                            lv.ClearValue(AutoSizeContextProperty);
                        }
                    }
                    else if (enabled)
                        lv.SetValue(AutoSizeContextProperty, new ListViewColumnAutoResizer(lv));
                }
            }
        }

        static void OnGridViewHeaderPaddingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ListView lv)
            {
                // Before loading the header presenter may not exist yet, so the work waits for
                // Loaded. That handler is never removed, so it runs on every later Loaded and
                // reads the current padding each time.
                if (lv.IsLoaded)
                    DoPropagateHeaderPadding(lv);
                else
                    lv.Loaded += (a, b) => DoPropagateHeaderPadding(lv);
            }
        }

        private static void DoPropagateHeaderPadding(ListView lv)
        {
            var p = GetGridViewHeaderPadding(lv);
            if (p != null)
            {
                // The header row presenter is looked up in the visual tree each time, because the
                // template can recreate it.
                var header = TreeHelpers.FindVisualDescendant<GridViewHeaderRowPresenter>(lv);
                if (header != null)
                    header.Margin = p.Value;
            }
        }

        public class ListViewColumnAutoResizer : IDisposable
        {
            ListView _ListView;

            DispatcherIntervalTimer _ResizeTimer;

            /// <summary>
            /// Makes the template lookup and the presenter and scroll viewer subscriptions happen
            /// only once, even when no presenter is found.
            /// </summary>
            bool _PresenterQueried;
            ItemsPresenter _Presenter;
            ScrollViewer _ScrollViewer;

            public ListViewColumnAutoResizer(ListView lv)
            {
                _ListView = lv;
                _ListView.Loaded += _ListView_Loaded;
                _ListView.SizeChanged += _ListView_SizeChanged;
                _ListView.IsVisibleChanged += _ListView_IsVisibleChanged;
                // Column_PropertyChanged turns this timer on, and ApplyColumnWidth turns it off
                // once it has applied the layout.
                _ResizeTimer = new DispatcherIntervalTimer(100, ApplyColumnWidth, false, null);

                // Does nothing yet unless the ListView is already loaded and visible, so Loaded
                // repeats the call.
                UpdateListViewLayout();
            }

            void ApplyColumnWidth(object sender, EventArgs e)
            {
                // While the left button is held, for example while a column splitter is dragged,
                // each tick does nothing and the timer keeps running. After release, the ignored
                // columns are freed and the widths are recomputed.
                if (System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
                {
                    _ColumnsToIgnore.Clear();
                    UpdateListViewLayout();
                    _ResizeTimer.IsEnabled = false;
                }
            }

            void AttachToColumn(GridViewColumn col)
            {
                if (col is INotifyPropertyChanged i)
                    i.PropertyChanged += Column_PropertyChanged;
            }

            /// <summary>
            /// Any property change on a column freezes that column at its current ActualWidth in
            /// UpdateListViewLayout until the next timer pass clears the set.
            /// </summary>
            void Column_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (sender is GridViewColumn col)
                {
                    _ColumnsToIgnore.Add(col);
                    _ResizeTimer.IsEnabled = true;
                }
            }
            
            /// <summary>
            /// Only columns that are added or replaced get a handler. Columns present at load are
            /// attached in _ListView_Loaded.
            /// </summary>
            void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
                {
                    if (e.NewItems != null)
                        foreach (var col in e.NewItems.OfType<GridViewColumn>())
                        {
                            AttachToColumn(col);
                        }
                }
            }

            private void _ListView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                UpdateListViewLayout();
            }

            private void _ListView_SizeChanged(object sender, SizeChangedEventArgs e)
            {
                // A resize of the ListView frees any ignored columns, so every weighted column
                // shares the new width.
                _ColumnsToIgnore.Clear();
                UpdateListViewLayout();
            }

            private void _Presenter_SizeChanged(object sender, SizeChangedEventArgs e)
            {
                UpdateListViewLayout();
            }

            private void _ListView_Loaded(object sender, RoutedEventArgs e)
            {
                UpdateListViewLayout();
                
                if (_ListView.View is GridView grid)
                {
                    grid.Columns.CollectionChanged += Columns_CollectionChanged;
                    foreach (var col in grid.Columns)
                        AttachToColumn(col);
                }
            }

            /// <summary>
            /// Removes only the three ListView handlers added in the constructor.
            /// </summary>
            public void Dispose()
            {
                _ListView.Loaded -= _ListView_Loaded;
                _ListView.SizeChanged -= _ListView_SizeChanged;
                _ListView.IsVisibleChanged -= _ListView_IsVisibleChanged;
            }

            /// <summary>
            /// Because the columns are sized to fit and the horizontal bar is hidden, any
            /// horizontal scroll is snapped back to offset zero. Exceptions are swallowed.
            /// </summary>
            private void _ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
            {
                try
                {
                    if (e.HorizontalChange != 0 && _ScrollViewer.HorizontalOffset != 0)
                        _ScrollViewer.ScrollToHorizontalOffset(0);
                }
                catch
                { }
            }

            /// <summary>
            /// Columns treated like fixed columns for the moment, so their ActualWidth is
            /// subtracted and they get no share of the width.
            /// </summary>
            HashSet<GridViewColumn> _ColumnsToIgnore = new HashSet<GridViewColumn>();
            /// <summary>
            /// Example: ActualWidth 500 and a scroll bar width of 17 give 471, and a presenter 480
            /// wide leaves it at 471. A fixed column 71 wide leaves 400, and weights 1 and 3 then
            /// give widths of 100 and 300.
            /// </summary>
            void UpdateListViewLayout()
            {
                if (!_ListView.IsLoaded || !_ListView.IsVisible)
                    return;

                try
                {
                    var view = _ListView.View as GridView;
                    if (view == null)
                        return;
                    // Room for a vertical scroll bar and 12 more units is reserved whether or not
                    // the bar is shown.
                    var total = _ListView.ActualWidth - 12 - SystemParameters.VerticalScrollBarWidth;

                    try
                    {
                        if (!_PresenterQueried)
                        {
                            _PresenterQueried = true;

                            // Any failure in this block only skips the clamp to the presenter
                            // width. The weighting below still runs.
                            _Presenter = _ListView.Template.FindName("PART_ItemsPresenter", _ListView) as ItemsPresenter;
                            if (_Presenter != null)
                            {
                                _Presenter.SizeChanged += _Presenter_SizeChanged;

                                _ScrollViewer = TreeHelpers.FindVisualAncestor<ScrollViewer>(_Presenter);
                                if (_ScrollViewer != null)
                                    _ScrollViewer.ScrollChanged += _ScrollViewer_ScrollChanged;
                            }
                        }
                        if (_Presenter != null)
                        {
                            total = Math.Min(total, _Presenter.ActualWidth);
                            ScrollViewer.SetHorizontalScrollBarVisibility(_ListView, ScrollBarVisibility.Hidden);
                            _ScrollViewer?.ScrollToHorizontalOffset(0);
                        }
                    }
                    catch { }

                    var weights = new Dictionary<GridViewColumn, double>();
                    double weightSum = 0;

                    foreach (var col in view.Columns)
                    {
                        var weight = GetAutoSizedColumnWeight(col);
                        // Fixed and ignored columns shrink the width available to the weighted
                        // columns.
                        if (double.IsNaN(weight) || this._ColumnsToIgnore.Contains(col))
                        {
                            total -= col.ActualWidth;
                            continue;
                        }
                        weightSum += weight;
                        weights[col] = weight;
                    }

                    // When fixed columns already use up all the width, or no weight is positive in
                    // total, the widths stay unchanged.
                    if (total > 0 && weightSum > 0)
                    {
                        // Rounding down keeps the sum of the new widths no larger than total, so
                        // rounding cannot make the columns overflow.
                        foreach (var p in weights)
                            p.Key.Width = Math.Floor(total * p.Value / weightSum);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
