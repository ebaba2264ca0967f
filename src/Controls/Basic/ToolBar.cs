/*
 * Lays children out in one left-to-right row. Each child gets its desired width plus item padding
 * and margin. Leftover width is shared among children with a positive AutoStretchWeight.
 * MeasureOverride computes the row and stores the total weight and the leftover width in fields,
 * and ArrangeOverride reads them, so it relies on the preceding measure pass. ThicknessExtensions
 * supplies the left+right and top+bottom sums that both passes use.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class ToolBar : Panel
    {
        public static readonly TypedDependencyProperty<Thickness> PaddingProperty = PropertyRegistrar<Thickness>.Register2<ToolBar>(nameof(Padding), default(Thickness), RenderOptions2.AffectsMeasure2 | RenderOptions2.AffectsArrange);
        public static readonly TypedDependencyProperty<Thickness> ItemPaddingProperty = PropertyRegistrar<Thickness>.Register2<ToolBar>(nameof(ItemPadding), default(Thickness), RenderOptions2.AffectsMeasure2 | RenderOptions2.AffectsArrange);
        public static readonly TypedDependencyProperty<Thickness> ItemMarginProperty = PropertyRegistrar<Thickness>.Register2<ToolBar>(nameof(ItemMargin), default(Thickness), RenderOptions2.AffectsMeasure2 | RenderOptions2.AffectsArrange);
        public Thickness Padding { get => PaddingProperty.Get(this); set => PaddingProperty.Set(this, value); }
        public Thickness ItemPadding { get => ItemPaddingProperty.Get(this); set => ItemPaddingProperty.Set(this, value); }
        public Thickness ItemMargin { get => ItemMarginProperty.Get(this); set => ItemMarginProperty.Set(this, value); }

        /// <summary>
        /// No metadata is given, so the attached value defaults to 0.0, which means no stretch.
        /// Zero and negative weights are ignored.
        /// </summary>
        public static readonly DependencyProperty AutoStretchWeightProperty = DependencyProperty.RegisterAttached("AutoStretchWeight", typeof(double), typeof(ToolBar));
        public static double GetAutoStretchWeight(DependencyObject element) => (double)element.GetValue(AutoStretchWeightProperty);
        public static void SetAutoStretchWeight(DependencyObject element, double value) => element.SetValue(AutoStretchWeightProperty, value);
        double _TotalAutoStretchWeight, _RemainingAutoStretchBudget;
        protected override Size MeasureOverride(Size availableSize)
        {
            double height = 0;
            double autoStretchWeight = 0;
            var padding = Padding;
            var itemPadding = ItemPadding;
            var itemMargin = ItemMargin;

            double totalWidth = padding.HorizontalSum();
            // Every child must be a FrameworkElement or this cast throws InvalidCastException.
            // Each child is measured against the full available size, not the space left over.
            foreach (FrameworkElement child in Children)
            {
                child.Measure(availableSize);
                height = Math.Max(child.DesiredSize.Height, height);

                totalWidth += child.DesiredSize.Width + itemPadding.HorizontalSum() + itemMargin.HorizontalSum();

                if (GetAutoStretchWeight(child) > 0)
                    autoStretchWeight += GetAutoStretchWeight(child);
            }

            _TotalAutoStretchWeight = autoStretchWeight;
            // An infinite available width gives no budget. The budget goes negative when the
            // children overflow, and then Arrange adds no stretch.
            _RemainingAutoStretchBudget = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width - totalWidth;

            // Height is the rounded tallest child plus the vertical sums of Padding, ItemPadding
            // and ItemMargin. Width fills the available space unless that space is infinite.
            return new Size(double.IsInfinity(availableSize.Width) ? totalWidth : availableSize.Width, Math.Round(height) + Padding.VerticalSum() + ItemPadding.VerticalSum() + ItemMargin.VerticalSum());
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var padding = Padding;
            var itemPadding = ItemPadding;
            var itemMargin = ItemMargin;

            double x = padding.Left;

            foreach (FrameworkElement child in Children)
            {
                var desiredSize = child.DesiredSize;
                var stretch = GetAutoStretchWeight(child);
                if(stretch > 0 && _TotalAutoStretchWeight > 0 && _RemainingAutoStretchBudget > 0)
                {
                    // Worked example: available width 300, Padding 5 left and 5 right, children
                    // 100 and 50 wide, ItemMargin 2 on each side. The total is 10+104+54=168,
                    // leaving a budget of 132. With weights 1 and 3 (total 4), the children grow
                    // by 33 and 99, to 133 and 149.
                    double sizeIncrement = _RemainingAutoStretchBudget * (stretch / _TotalAutoStretchWeight);
                    desiredSize = new Size(desiredSize.Width + sizeIncrement, desiredSize.Height);
                }

                // Item padding widens the slot the child is given rather than insetting the child.
                // The slot height is the final height minus the vertical Padding and ItemMargin.
                Rect rc = new Rect(x + itemMargin.Left, padding.Top + itemMargin.Top, Math.Round(desiredSize.Width) + itemPadding.HorizontalSum(), finalSize.Height - padding.VerticalSum() - itemMargin.VerticalSum());
                child.Arrange(rc);
                // The advance covers both item margins, so the next child's left margin begins
                // after this child's right margin. In the example, x moves 5→142→295, leaving
                // exactly the right padding.
                x += (int)(Math.Round(desiredSize.Width) + itemPadding.HorizontalSum() + itemMargin.HorizontalSum());
            }

            return finalSize;
        }
    }
}

internal static class ThicknessExtensions
{
    public static double VerticalSum(this Thickness thickness) => thickness.Top + thickness.Bottom;
    public static double HorizontalSum(this Thickness thickness) => thickness.Left + thickness.Right;
}
