/*
 * A tree shown as a flat item list: TreeItemView extends NodeTree, handles keys and row clicks for
 * expanding nodes, and supplies a cell template built around TreeLinesElement. For the row's
 * IExpandable data context, that element takes its width from the node depth, and it finds its
 * enclosing ListBoxItem and items control when its visual parent changes. In OnRender it draws
 * dotted connectors, one vertical line for each ancestor level flagged in LevelBits or DeepLevels,
 * and a plus or minus box. The box area from the last render is what OnMouseDown tests clicks
 * against. Pens are cached as a per-node payload and rebuilt when the parent's Foreground changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

public class TreeItemView : NodeTree
{
    public const double DefaultSpacing = 0;

    /// <summary>
    /// Built once per view and shared by every cell that uses GridCellTemplate.
    /// </summary>
    readonly DataTemplate _GridCellTemplate = CreateGridCellTemplate();

    public TreeItemView(IHasSetting setting) : base(setting)
    {
    }

    protected override void OnLinearNodesChanged()
    {
        base.OnLinearNodesChanged();
    }

    public static DataTemplate CreateGridCellTemplate()
    {
        var fe = new FrameworkElementFactory(typeof(TreeLinesElement));
        return new DataTemplate()
        {
            VisualTree = fe
        };
    }

    public DataTemplate GridCellTemplate
    {
        get { return _GridCellTemplate; }
    }

    /// <summary>
    /// Returns at once while a TextBox has focus, so arrow keys still edit text. Left and Right are
    /// marked handled only when the node has children, while Up and Down are always marked handled.
    /// </summary>
    public void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox)
            return;
        var sel = (sender as Selector)?.SelectedItem as IExpandable;
        if (sel == null)
            return;
        switch (e.Key)
        {
            case Key.Left:
                if (sel.GetChildren(ExpandState.Collapsed).HasChildren)
                {
                    sel.SetIsExpandedFromGUIThread(false, ExpandReason.Automatic);
                    e.Handled = true;
                }

                break;
            case Key.Right:
                if (sel.GetChildren(ExpandState.Collapsed).HasChildren)
                {
                    sel.SetIsExpandedFromGUIThread(true, ExpandReason.Automatic);
                    e.Handled = true;
                }
                    
                break;
            case Key.Down:
                SelectOffset(sel, 1);
                e.Handled = true;
                break;
            case Key.Up:
                SelectOffset(sel, -1);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// A press of any button on a row whose source element's DataContext is an IExpandable with
    /// children flips its expansion.
    /// </summary>
    public void OnRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!(e.OriginalSource is FrameworkElement fe && fe.DataContext is IExpandable source))
            return;

        if (source.GetChildren(ExpandState.Collapsed).HasChildren)
        {
            source.SetIsExpandedFromGUIThread(!source.IsExpanded, ExpandReason.Automatic);
        }
    }
    
    public class TreeLinesElement : FrameworkElement
    {
        /// <summary>
        /// The horizontal step per depth level. FirstColumnX is the x of the level-0 line, and
        /// MainMargin is extra width added in MeasureOverride.
        /// </summary>
        const int LineInterval = 19;

        const int MainMargin = 16;
        const int FirstColumnX = 8;
        Control _ParentControl;
        protected bool highlightSelection;
        /// <summary>
        /// The fill for the row area and the toggle box, bound to the enclosing ListBoxItem's
        /// Background in OnVisualParentChanged.
        /// </summary>
        public static readonly TypedDependencyProperty<Brush> BackgroundProperty = PropertyRegistrar<Brush>.Register2<TreeLinesElement>("Background", null, RenderOptions2.AffectsArrange);

        IExpandable _Node => DataContext as IExpandable;

        public Brush LineBrush
        {
            get { return BackgroundProperty.GetValue(this); }
            set { BackgroundProperty.SetValue(this, value); }
        }
        
        public TreeLinesElement()
        {
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            Margin = new Thickness(0, 0, 0, -1);
        }
        Rect _ToggleHitArea;
        protected override Size MeasureOverride(Size availableSize)
        {
            var section = _Node;
            if (section == null)
                return base.MeasureOverride(availableSize);
            // Example: a node at depth 2 asks for 16 + 2 × 19 = 54 units of width. The height of 0
            // leaves the row height to the other content.
            return new Size(MainMargin + section.GetChildren(ExpandState.Collapsed).Depth * LineInterval, 0);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            return base.ArrangeOverride(finalSize);
        }

        ListBoxItem _ListBoxItem;
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            
            _ListBoxItem = null;

            _ParentControl = null;
            try
            {
                // Walks up from this element, keeping the outermost ListBoxItem met below the
                // first ListBox or other ItemsControl, where the walk stops.
                for (DependencyObject v = this; v != null; v = VisualTreeHelper.GetParent(v))
                {
                    if (v is ListBoxItem)
                        _ListBoxItem = v as ListBoxItem;
                    else if (v is ListBox)
                    {
                        _ParentControl = v as ListBox;
                        break;
                    }
                    else if (v is ItemsControl)
                    {
                        _ParentControl = v as ItemsControl;
                        break;
                    }
                }
            }catch{}

            if (_ListBoxItem != null)
            {
                SetBinding(BackgroundProperty.Property, new Binding("Background") { Source = _ListBoxItem });
            }
            else
            {
                BindingOperations.ClearBinding(this, BackgroundProperty.Property);
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.ChangedButton == MouseButton.Left && _Node != null)
            {
                    var loc = e.GetPosition(this);
                    // A left click toggles only inside the area drawn last and only for a node
                    // with children. Any left click here is marked handled, even outside that
                    // area.
                    if (_ToggleHitArea.Contains(loc) && _Node.GetChildren(ExpandState.Default).HasChildren)
                    {
                        _Node.SetIsExpandedFromGUIThread(!_Node.IsExpanded, ExpandReason.Automatic);
                    }
                    e.Handled = true;
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == DataContextProperty)
            {
                // A new node can have a different depth, so both the width and the drawing are
                // redone.
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var height = ActualHeight;
            var brush = LineBrush;
            Rect toggleHitArea = new Rect();
            
            // A transparent or missing row brush falls back to the parent control's Background, so
            // the toggle box is drawn filled.
            if ((brush as SolidColorBrush)?.Color == Colors.Transparent)
                brush = null;
            if (brush == null)
                brush = _ParentControl?.Background;


            if (_Node != null && _ParentControl != null)
            {
                if (_ListBoxItem != null && highlightSelection)
                {
                    dc.DrawRectangle(brush, null, new Rect(0, 0, ActualWidth, ActualHeight - 1));
                }

                var level = _Node.GetChildren(ExpandState.Default);
                var pens = NodeTree.GetOrCreatePayload<TreeLinePens>(_Node, CreatePens);
                var toggleRect = pens.SolidPen;
                var verticalLinePen = pens.DottedPen;
                var toggleX = level.Depth * LineInterval + FirstColumnX;
                // Example: an ActualHeight of 19 gives 19 / 2 = 9 by integer division, plus 1, so
                // ym is 10.
                var ym = (int)Math.Round(ActualHeight) / 2 + 1;
                var lineWidth = ActualWidth - toggleX;
                if (lineWidth > 0)
                {
                    var r = new Rect(toggleX, -1, lineWidth, ActualHeight + 2);
                    dc.DrawHorizontalLine(verticalLinePen, r.Left, r.Right, ym);

                    // Siblings that are not last, other than a first root at depth 0, get a
                    // connector both up and down. A first root at depth 0 with later siblings gets
                    // one only downward. Last siblings get one only upward, except a first root at
                    // depth 0, which gets none.
                    if ((!level.IsFirstEnabledRoot && !level.IsLastEnabledSibling) || (level.IsFirstEnabledRoot && !level.IsLastEnabledSibling && level.Depth != 0))
                    {
                        dc.DrawVerticalLine(verticalLinePen, r.Left, ym, r.Bottom);
                        dc.DrawVerticalLine(verticalLinePen, r.Left, ym, r.Top);
                    }
                    else if(level.IsFirstEnabledRoot && !level.IsLastEnabledSibling && level.Depth == 0)
                    {
                        dc.DrawVerticalLine(verticalLinePen, r.Left, ym, r.Bottom);
                    }
                    else if((!level.IsFirstEnabledRoot && level.IsLastEnabledSibling) || (level.IsFirstEnabledRoot && level.IsLastEnabledSibling && level.Depth != 0))
                    {
                        dc.DrawVerticalLine(verticalLinePen, r.Left, ym, r.Top);
                    }

                    // Each set bit lvl of LevelBits draws a full-height line at x = 8 + 19 × lvl,
                    // and only bits 0 to 62 are tested. Levels in DeepLevels are drawn the same
                    // way.
                    for (int lvl = 0; lvl < 63; lvl++)
                    {
                        if (((long)level.LevelBits & (1L << lvl)) != 0)
                        {
                            r = new Rect(FirstColumnX + LineInterval * lvl, r.Y, r.Width, r.Height);
                            dc.DrawVerticalLine(verticalLinePen, r.Left, r.Top, r.Bottom);
                        }   
                    }
                    if (level.DeepLevels != null)
                    {
                        foreach (int lvl in level.DeepLevels)
                        {
                            r = new Rect(FirstColumnX + LineInterval * lvl, r.Y, r.Width, r.Height);
                            dc.DrawVerticalLine(verticalLinePen, r.Left, r.Top, r.Bottom);
                        }
                    }
                }
                if (level.HasChildren)
                {
                    // An 8 by 8 box centred on (toggleX, ym). The click area is a full-height
                    // square, as wide as the row is high, centred on toggleX.
                    dc.DrawRectangle(brush, toggleRect, new Rect(toggleX - 4 + 0, ym - 4 + 0, 8, 8));

                    toggleHitArea = new Rect(toggleX - height / 2, 0, height, height);
                    int s = 3;
                    dc.DrawHorizontalLine(toggleRect, toggleX - s, toggleX + s - 1, ym);
                    // The vertical stroke turns the minus sign into a plus for collapsed nodes.
                    if (level.IsCollapsed)
                    {
                        dc.DrawVerticalLine(toggleRect, toggleX, ym - s, ym + s - 1);
                    }
                }
            }
            // Stays empty for a node without children, so OnMouseDown never toggles it.
            _ToggleHitArea = toggleHitArea;
        }
        
        TreeLinePens CreatePens()
        {
            return new TreeLinePens(_ParentControl);
        }

        /// <summary>
        /// Pens are rebuilt whenever the context control's Foreground differs from the last brush
        /// they were built from.
        /// </summary>
        class TreeLinePens
        {
            Brush _Brush;

            Pen _Pen1, _Pen2;
            Control _ContextElement;

            public TreeLinePens(Control contextElement)
            {
                _ContextElement = contextElement;
            }

            public Pen SolidPen
            {
                get
                {
                    if (_Pen1 == null || _ContextElement.Foreground != _Brush)
                    {
                        _Brush = _ContextElement.Foreground;
                        _Pen1 = new Pen(_Brush, 1);
                    }
                    return _Pen1;
                }
            }
            public Pen DottedPen
            {
                get
                {
                    if (_Pen2 == null || _ContextElement.Foreground != _Brush)
                    {
                        _Brush = _ContextElement.Foreground;
                        _Pen2 = new Pen(_Brush, 1) { DashStyle = DashStyles.Dot };
                    }
                    return _Pen2;
                }
            }
        }
    }
}

/// <summary>
/// Draws straight lines along one axis, given a fixed x or y coordinate.
/// </summary>
internal static class DrawingContextExtensions
{
    public static void DrawVerticalLine(this DrawingContext dc, Pen pen, double x, double y1, double y2)
    {
        dc.DrawLine(pen, new Point(x + 0, y1), new Point(x + 0, y2));
    }
    public static void DrawHorizontalLine(this DrawingContext dc, Pen pen, double x1, double x2, double y)
    {
        dc.DrawLine(pen, new Point(x1, y + 0), new Point(x2, y + 0));
    }
}
