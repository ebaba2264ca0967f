/*
 * Runs a code-completion popup list, a delayed description tooltip beside it and a converter that
 * renders each row. The controller pulls the current filter result from the completion session,
 * keeps the selected row in view and reacts to keys, typed characters and caret moves, closing
 * through CloseRequested. Every change of selection goes through the SelectedItem setter, which
 * scrolls, notifies bindings and reschedules the tooltip manager. That manager waits for a timer,
 * asks the popup where the row sits on screen, fetches the description on a background thread and
 * shows it only if the selection has not moved on. The converter looks rows up in the session's
 * source by match index.
 */
using MeldeTia.Interfaces;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Theming;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GardaTec.Suggestions
{
    public partial class SmartSuggestionListPopup : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the selection, the filtered list and the scroll viewer; the popup control forwards
        /// its UI events here.
        /// </summary>
        public class ControllerImpl : NotifyingModel, ICompletionPopupModel, IDisposable
        {
            FastCompletionControl _Session;
            readonly TooltipManager _TooltipManager;
            public IRuleLookup IconRules => _Service.Views;
            CompletionFilterControl.SelectedItem _SelectedItem;
            List<CompletionEngine.MatchResult> _FilteredItems;
            CompletionFilterControl.FilterResult _LastFilteringResult;

            ScrollViewer _ScrollViewer;
            readonly AppHost _Service;
            readonly SmartSuggestionListPopup _Control;
            public FastCompletionControl Session => _Session;
            public event Func<CompletionEngine.MatchResult, DescriptionContext> TooltipDisplayRequested
            {
                add { _TooltipManager.TooltipDisplayRequested += value; }
                remove { _TooltipManager.TooltipDisplayRequested -= value; }
            }

            /// <summary>
            /// The tooltip manager must exist before RefilterCollection, because that call sets
            /// SelectedItem and the setter calls ScheduleTooltip on it.
            /// </summary>
            public ControllerImpl(FastCompletionControl session, SmartSuggestionListPopup control, AppHost svc, int quickInfoDelay)
            {
                _Control = control;
                _Service = svc;
                _Session = session;
                _TooltipManager = new TooltipManager(svc, control, quickInfoDelay);
                RefilterCollection();

                // Filter buttons are read once here and never refreshed afterwards.
                FilterButtons = session.GetFilterButtons(false);
            }

            public object Control => _Control;
            /// <summary>
            /// Until a scroll viewer is attached a page counts as 10 rows; the viewport height is
            /// truncated to an int.
            /// </summary>
            int ViewportSize => (int)(_ScrollViewer?.ViewportHeight ?? 10);
            /// <summary>
            /// Moves the selection by delta rows, clamped to the current filter result.
            /// </summary>
            void MoveSelection(int delta)
            {
                // A selection flagged as requested keeps its index on the first move, so delta is
                // ignored that time.
                if (SelectedItem.IsRequested)
                    SelectedItem = SelectedItem.WithIndex(SelectedItem.Index);
                else
                {
                    // Example: index 3 with delta -10 clamps to 0; with 5 items, index 8 clamps to
                    // 4. With no items, 0 then clamps to -1.
                    int index = SelectedItem.Index + delta;
                    if (index < 0)
                        index = 0;
                    if (index >= _LastFilteringResult.Result.Count)
                        index = _LastFilteringResult.Result.Count - 1;
                    SelectedItem = SelectedItem.WithIndex(index);
                }
            }

            public CompletionFilterControl.SelectedItem SelectedItem
            {
                get { return _SelectedItem; }
                // Order matters: the row is scrolled into view before bindings hear of it, and the
                // tooltip is rescheduled last.
                set
                {
                    _SelectedItem = value;
                    ScrollToSelectedItem();
                    RaisePropertyChanged(nameof(SelectedItem));
                    _TooltipManager.ScheduleTooltip(value.Match);
                }
            }

            /// <summary>
            /// The scroll offset is compared with the row index directly, so it works in rows, not
            /// pixels.
            /// </summary>
            private void ScrollToSelectedItem()
            {
                if (_ScrollViewer != null && SelectedItem.Index >= 0)
                    try
                    {
                        // Example: offset 5 and viewport 8 show rows 5 to 12; selecting row 14
                        // scrolls to 14 - 8 + 1 = 7, so row 14 becomes the last visible row.
                        if (SelectedItem.Index < _ScrollViewer.VerticalOffset)
                            _ScrollViewer.ScrollToVerticalOffset(SelectedItem.Index);
                        else if (SelectedItem.Index >= _ScrollViewer.VerticalOffset + _ScrollViewer.ViewportHeight)
                        {
                            // Viewports under three rows scroll one row further: viewport 2 and
                            // row 10 give offset 8. Any exception from the scroll viewer is
                            // swallowed.
                            if (_ScrollViewer.ViewportHeight < 3)
                                _ScrollViewer.ScrollToVerticalOffset(SelectedItem.Index - _ScrollViewer.ViewportHeight);
                            else
                                _ScrollViewer.ScrollToVerticalOffset(SelectedItem.Index - _ScrollViewer.ViewportHeight + 1);
                        }
                    }
                    catch
                    {
                    }
            }

            /// <summary>
            /// Commits the clicked item by passing a tab character with its index to Find, then
            /// asks for the popup to close.
            /// </summary>
            public void CommitViaDoubleClick(CompletionEngine.MatchResult item)
            {
                try
                {
                    bool cancelled;
                    _Session.Host.Find(_Session.Host.Snapshot().Text, '\t', item.Index, false, out cancelled);
                    CloseRequested?.Invoke();
                }
                catch (System.Exception ex) { _Service.Report(ex); }
            }

            public event Action CloseRequested;

            public List<CompletionEngine.MatchResult> FilteredItems
            {
                get { return _FilteredItems; }
                set { _FilteredItems = value; RaisePropertyChanged(nameof(FilteredItems)); }
            }
            public ICategoryFilterButton[] FilterButtons { get; }

            /// <summary>
            /// Disposing the tooltip manager only closes its popup; the session goes through
            /// ActionDisposable, and RefilterCollection returns early when _Session is null.
            /// </summary>
            public void Dispose()
            {
                _TooltipManager.Dispose();
                ActionDisposable.Dispose(ref _Session);
            }

            /// <summary>
            /// Called from the ScrollViewer's Loaded event; a selection set before the viewer
            /// existed is scrolled into view here.
            /// </summary>
            public void AttachScrollViewer(ScrollViewer sv)
            {
                _ScrollViewer = sv;
                ScrollToSelectedItem();
            }

            /// <summary>
            /// Finds the clicked match by its source index and selects its position in the filtered
            /// list; nothing changes when it is not found.
            /// </summary>
            public void SelectItem(CompletionEngine.MatchResult item)
            {
                var items = _LastFilteringResult.Result.Items;
                if (items == null)
                    return;

                // The search starts at the first visible row and wraps to the top. Example: offset
                // 20 with 30 items and the match at 5, rows 20 to 29 miss and the second loop
                // finds 5.
                int startIndex = (int)(_ScrollViewer?.VerticalOffset ?? 0);

                // The offset may exceed the item count, so it is clamped to avoid indexing past
                // the end.
                if (startIndex > items.Count)
                    startIndex = items.Count;

                for (int i = startIndex; i < items.Count; i++)
                    if (items[i].Index == item.Index)
                    {
                        SelectedItem = SelectedItem.WithIndex(i);
                        return;
                    }
                for (int i = 0; i < startIndex; i++)
                    if (items[i].Index == item.Index)
                    {
                        SelectedItem = SelectedItem.WithIndex(i);
                        return;
                    }
            }

            /// <summary>
            /// Key mapping as coded: None moves up one, Enter down one, Tab up one page, Escape
            /// down one page; other keys change nothing.
            /// </summary>
            public bool OnCompletionKeyIntercepted(KeyCode keyDown)
            {
                switch (keyDown)
                {
                    case KeyCode.None:
                        MoveSelection(-1);
                        break;
                    case KeyCode.Enter:
                        MoveSelection(+1);
                        break;
                    case KeyCode.Tab:
                        MoveSelection(-ViewportSize);
                        break;
                    case KeyCode.Escape:
                        MoveSelection(+ViewportSize);
                        break;
                }

                // The key counts as handled only while the filtered list has items.
                return !FilteredItems.IsNullOrEmpty();
            }

            /// <summary>
            /// Forwards a typed character with the selected match and its requested flag to Find; a
            /// cancelled result closes the popup. On an exception the error is logged and a default
            /// WhitespaceInfo is returned.
            /// </summary>
            public WhitespaceInfo OnCharacterIntercepted(char chr)
            {
                try
                {
                    bool cancelled;
                    var result = _Session.Host.Find(_Session.Host.Snapshot().Text, chr, SelectedItem.Match.Index, SelectedItem.IsRequested, out cancelled);
                    if (cancelled)
                        CloseRequested?.Invoke();
                    return result;
                }
                catch (System.Exception ex) { _Session.Logger.LogException(ex, string.Format("while trying to process '{0}'", chr), Availability.None); return default(WhitespaceInfo); }
            }

            /// <summary>
            /// Closes the popup when the caret changes line or ends up right of its old column.
            /// Example: old column 5 closes at column 6 but stays open at column 4.
            /// </summary>
            public void OnCaretMoved(SourceCoordinates oldPosition)
            {
                bool shouldClose = false;
                if (oldPosition.Line != _Session.Host.Position.Line ||
                    oldPosition.CharOffset < _Session.Host.Position.CharOffset)
                    shouldClose = true;

                if (shouldClose)
                    CloseRequested?.Invoke();
            }

            private string _NoItemsText;
            public string NoItemsText
            {
                get { return _NoItemsText; }
                private set { _NoItemsText = value; RaisePropertyChanged(nameof(NoItemsText)); }
            }

            public void OnFiltersChanged()
            {
                RefilterCollection();
            }

            /// <summary>
            /// Reloads the filter result from the session, then sets the list, the selection from
            /// the result's cursor and the empty-list text, in that order.
            /// </summary>
            public void RefilterCollection()
            {
                if (_Session == null)
                    return;

                _LastFilteringResult = _Session.GetCurrentFilter();
                FilteredItems = _LastFilteringResult.Result.Items;
                SelectedItem = _LastFilteringResult.Cursor;
                if (FilteredItems.IsNullOrEmpty())
                    NoItemsText = "(all suggestions filtered out)";
                else
                    NoItemsText = null;
            }

            /// <summary>
            /// Null once the session is gone; the tooltip callback copies it into
            /// DescriptionContext.Collection.
            /// </summary>
            public CompletionEngine Collection => _Session?.Provider;
        }

        public ControllerImpl Controller { get; }
        public IRuleLookup IconRules => Controller.IconRules;

        /// <summary>
        /// Shows a description popup for the selected match after the timer delay, fetching it on a
        /// background thread.
        /// </summary>
        public class TooltipManager : IDisposable
        {
            readonly DispatcherIntervalTimer _Timer;
            AppHost _Service;
            /// <summary>
            /// The latest requested context; read and written under _FetchThreadSync by both the
            /// tick and the fetch thread.
            /// </summary>
            DescriptionContext _FetchedDescriptionContext;

            Popup _Popup;
            /// <summary>
            /// True while a fetch thread runs, so at most one thread is started; later requests
            /// only update _FetchedDescriptionContext.
            /// </summary>
            bool _FetchInProgress;
            readonly object _FetchThreadSync = new object();

            public TooltipManager(AppHost service, SmartSuggestionListPopup listPopup, int timeout)
            {
                _Service = service;
                // The timer interval is the quickInfoDelay passed to the popup; _Timer_Tick stops
                // it at every tick.
                _Timer = new DispatcherIntervalTimer(timeout, _Timer_Tick, true, null);
                _Popup = new Popup
                {
                    Placement = PlacementMode.Right,
                };
            }

            public event Func<CompletionEngine.MatchResult, DescriptionContext> TooltipDisplayRequested;

            /// <summary>
            /// Runs on the dispatcher. A description is shown only if its index still equals the
            /// newest requested index, so late results for an older row are dropped.
            /// </summary>
            private void ApplyDescription(IFileLocation description, int index)
            {
                try
                {
                    var dc = _FetchedDescriptionContext;
                    if (description != null)
                    {
                        if (index == _FetchedDescriptionContext.Index)
                        {
                            var p = new SuggestionDescriptionPopup(_Service, description, _Popup);
                            _Popup.PlacementTarget = dc.Container;
                            _Popup.Child = p;
                            _Popup.HorizontalOffset = dc.Offset;
                            _Popup.IsOpen = true;
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Starts as a match with index -1, so the first real match passed to ScheduleTooltip
            /// differs from it and starts the timer.
            /// </summary>
            CompletionEngine.MatchResult _StableMatch = new CompletionEngine.MatchResult(-1, CompletionEngine.MatchType.None);
            private void _Timer_Tick(object sender, EventArgs e)
            {
                _Timer.Stop();
                if (!_StableMatch.HasIndex)
                    return;

                CompletionEngine.MatchResult match = _StableMatch;
                // Without a subscriber the default context has a null Container and the tick stops
                // at the next check.
                var ctx = TooltipDisplayRequested?.Invoke(match) ?? default(DescriptionContext);
                if (ctx.Container == null || ctx.Collection == null)
                    return;

                // The index is written into the context so both threads can tell which match it
                // belongs to.
                ctx.Index = match.Index;
                lock (_FetchThreadSync)
                {
                    _FetchedDescriptionContext = ctx;
                    // A running thread will see the new index when it rechecks, so no second
                    // thread is started.
                    if (_FetchInProgress)
                        return;
                    _FetchInProgress = true;
                    new Thread(() =>
                    {
                        int requestedIndex = match.Index;
                        IFileLocation desc = null;
                        // Fetches, then under the lock compares with the latest index; if it
                        // changed meanwhile the loop fetches again, otherwise it clears the
                        // in-progress flag and leaves. Fetch exceptions are ignored.
                        for (; ; )
                        {
                            try
                            {
                                desc = ctx.Collection.GetEntryAt(requestedIndex, RenderOptions4.None);
                            }
                            catch
                            {
                            }

                            lock (_FetchThreadSync)
                            {
                                if (_FetchedDescriptionContext.Index != requestedIndex)
                                {
                                    requestedIndex = _FetchedDescriptionContext.Index;
                                    continue;
                                }

                                _FetchInProgress = false;
                                break;
                            }
                        }

                        // The result is handed to the dispatcher so the popup is touched only from
                        // the UI thread.
                        _Service.Kind.Dispatch(() => ApplyDescription(desc, requestedIndex), Phase.None);
                    }).Start();
                }
            }

            /// <summary>
            /// Repeated calls for the same index do nothing; a new index hides the open popup and
            /// restarts the delay.
            /// </summary>
            public void ScheduleTooltip(CompletionEngine.MatchResult match)
            {
                if (_StableMatch.Index == match.Index)
                    return;

                _StableMatch = match;
                _Popup.IsOpen = false;

                _Timer.Stop();
                _Timer.Start();
            }

            /// <summary>
            /// Only closes the popup; the timer is left as it is.
            /// </summary>
            public void Dispose()
            {
                _Popup.IsOpen = false;
            }
        }
        /// <summary>
        /// Where and for what to show a description: the row container, the horizontal offset to
        /// the popup's right edge, the collection to query and the match index.
        /// </summary>
        public struct DescriptionContext
        {
            public FrameworkElement Container;
            public int Offset;
            public CompletionEngine Collection;
            public int Index;
        }

        /// <summary>
        /// Themable brushes for the list, each registered with a null default.
        /// </summary>
        public static readonly TypedDependencyProperty<Brush> ListBackgroundProperty = PropertyRegistrar<Brush>.Register2<SmartSuggestionListPopup>(nameof(ListBackground), null, RenderOptions2.None);
        public Brush ListBackground { get { return ListBackgroundProperty.Get(this); } set { ListBackgroundProperty.Set(this, value); } }
        public static readonly TypedDependencyProperty<Brush> ListForegroundProperty = PropertyRegistrar<Brush>.Register2<SmartSuggestionListPopup>(nameof(ListForeground), null, RenderOptions2.None);
        public Brush ListForeground { get { return ListForegroundProperty.Get(this); } set { ListForegroundProperty.Set(this, value); } }
        public static readonly TypedDependencyProperty<Brush> SelectedTextBackgroundProperty = PropertyRegistrar<Brush>.Register2<SmartSuggestionListPopup>(nameof(SelectedTextBackground), null, RenderOptions2.None);
        public Brush SelectedTextBackground { get { return SelectedTextBackgroundProperty.Get(this); } set { SelectedTextBackgroundProperty.Set(this, value); } }
        public static readonly TypedDependencyProperty<Brush> SelectedTextForegroundProperty = PropertyRegistrar<Brush>.Register2<SmartSuggestionListPopup>(nameof(SelectedTextForeground), null, RenderOptions2.None);
        public Brush SelectedTextForeground { get { return SelectedTextForegroundProperty.Get(this); } set { SelectedTextForegroundProperty.Set(this, value); } }
        public static readonly TypedDependencyProperty<Brush> ListBorderProperty = PropertyRegistrar<Brush>.Register2<SmartSuggestionListPopup>(nameof(ListBorder), null, RenderOptions2.None);
        public Brush ListBorder { get { return ListBorderProperty.Get(this); } set { ListBorderProperty.Set(this, value); } }
        /// <summary>
        /// The controller is created before InitializeComponent, and its constructor already runs a
        /// first filter pass.
        /// </summary>
        public SmartSuggestionListPopup(FastCompletionControl session, AppHost svc, int quickInfoDelay)
        {
            Controller = new ControllerImpl(session, this, svc, quickInfoDelay);
            InitializeComponent();
            svc.Theme.ApplyResources(this);
            svc.RegisterHost(this);
            Controller.TooltipDisplayRequested += _TooltipManager_TooltipDisplayRequested;

            // Font settings are applied only when the theme's font is valid; MaxHeight comes from
            // the theme whenever a theme is rented.
            var theme = svc.Theme.Rent<CodeSuggestionPopupTheme>();
            if (theme != null)
            {
                var font = theme.Current.Font;
                if (font.IsValid)
                {
                    FontFamily = new FontFamily(font.FontFamily);
                    FontSize = font.Size;
                }
                MaxHeight = theme.Current.MaxHeight;
            }
        }

        /// <summary>
        /// Builds the tooltip context from the row container for the match; Offset stays 0 when the
        /// row has no container, is not loaded or throws.
        /// </summary>
        private DescriptionContext _TooltipManager_TooltipDisplayRequested(CompletionEngine.MatchResult match)
        {
            var ret = new DescriptionContext
            {
                Collection = Controller.Collection,
                Container = items.ItemContainerGenerator.ContainerFromItem(match) as FrameworkElement,
            };

            if (ret.Container != null)
            {
                try
                {
                    if (ret.Container.IsLoaded)
                    {
                        var screenPoint = ret.Container.PointToScreen(new Point(ret.Container.ActualWidth, 0));
                        // Distance in screen pixels from the row's right edge to the popup's right
                        // edge, rounded up. Example: popup edge at 400 and row edge at 380 gives
                        // 20, so the right-placed tooltip starts at the popup border.
                        ret.Offset = (int)Math.Ceiling(PointToScreen(new Point(ActualWidth, 0)).X - screenPoint.X);
                    }
                }
                catch
                {
                }
            }

            return ret;
        }

        private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            Controller.AttachScrollViewer(sender as ScrollViewer);
        }

        /// <summary>
        /// Only rows whose DataContext is a MatchResult react; a single click selects, a double
        /// click selects and then commits.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is CompletionEngine.MatchResult item))
                return;

            Controller.SelectItem(item);
            if (e.ClickCount == 2)
                Controller.CommitViaDoubleClick(item);
        }

        /// <summary>
        /// Any filter button toggle reruns the whole filter.
        /// </summary>
        private void FilterButton_CheckedChanged(object sender, RoutedEventArgs e)
        {
            Controller.OnFiltersChanged();
        }
    }

    /// <summary>
    /// Supplies row visuals from bound values: the match first, the session second and optionally
    /// the controller third. The converter parameter chooses which property to produce.
    /// </summary>
    public class SuggestionItemConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Count() < 2)
                return null;
            var item = values[0] as CompletionEngine.MatchResult?;
            var session = values[1] as FastCompletionControl;
            if (session == null || !item.HasValue)
                return null;

            // The source entry is found by the match's index; if it is missing every parameter
            // yields null.
            var data = session.Source.Children.TryGet(item.Value.Index);
            if (data == null)
                return null;

            switch (parameter?.ToString())
            {
                case "Icon":
                    // Icons need both a language entity kind and the controller in the third
                    // value; otherwise the result is null.
                    if (data.Kind.HasLanguageEntityKind && values.Count() >= 3)
                    {
                        if (values[2] is SmartSuggestionListPopup.ControllerImpl controller)
                            return controller.IconRules?.LookupRule(data.Kind.ObjectKind)?.Image;
                    }
                    break;
                case "AccessKindIcon":
                    if (data.Kind.HasLanguageEntityKind && values.Count() >= 3)
                    {
                        if (values[2] is SmartSuggestionListPopup.ControllerImpl controller)
                            return controller.IconRules?.LookupRule(data.Kind.AccessKind)?.Image;
                    }
                    break;
                case "DisplayText":
                    return data.Name;
                case "FontWeight":
                    return (data.RenderFlags & RenderFlags.Bold) != 0 ? FontWeights.Bold : FontWeights.Normal;
                // Underline wins over strike when both flags are set; neither flag gives null.
                case "OverlayIcon":
                    if ((data.RenderFlags & RenderFlags.Underline) != 0)
                        return GreenOverlay;
                    else if ((data.RenderFlags & RenderFlags.Strike) != 0)
                        return YellowOverlay;
                    return null;
            }

            return null;
        }

        /// <summary>
        /// One-way only: converting back always throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public ImageSource GreenOverlay { get; set; }
        public ImageSource YellowOverlay { get; set; }
    }
}
