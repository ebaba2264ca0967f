/*
 * Drop-down host whose open state is the IsDropDownOpen property. Opening captures the mouse for
 * the control's subtree and raises Opened. Closing releases that capture and raises Closed. While
 * capture is held, a press whose original source is the control itself closes it. The other
 * properties only store values, and IsEditable is always false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
    public class ComboBoxLikeDropDown : ContentControl, IDropDownHost
    {
        public static readonly TypedDependencyProperty<double> MaxPopupWidthProperty = PropertyRegistrar<double>.Register2<ComboBoxLikeDropDown>(nameof(MaxPopupWidth), double.NaN, RenderOptions2.None2);
        /// <summary>
        /// It is registered with BindsTwoWayByDefault2, so the close performed in OnMouseDown can
        /// flow back to a bound source.
        /// </summary>
        public static readonly TypedDependencyProperty<bool> IsDropDownOpenProperty = PropertyRegistrar<bool>.Register2<ComboBoxLikeDropDown>(nameof(IsDropDownOpen), false, RenderOptions2.BindsTwoWayByDefault2);
        public static readonly TypedDependencyProperty<object> SelectionBoxContentProperty = PropertyRegistrar<object>.Register2<ComboBoxLikeDropDown>(nameof(SelectionBoxContent), null, RenderOptions2.None2);
        public static readonly TypedDependencyProperty<bool> SelectionBoxContentIsClickableProperty = PropertyRegistrar<bool>.Register2<ComboBoxLikeDropDown>(nameof(SelectionBoxContentIsClickable), false, RenderOptions2.None2);

        public event EventHandler Opened;
        public event EventHandler Closed;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (IsDropDownOpenProperty.IsPropertyKey(e.Property))
            {
                if ((bool)e.NewValue)
                {
                    // SubTree capture lets presses inside the control's subtree reach their
                    // elements normally. Presses outside it are routed to this control with itself
                    // as the original source.
                    Mouse.Capture(this, CaptureMode.SubTree);
                    Opened?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // Capture is released only if this control still holds it, so capture taken
                    // since then by another element is left alone.
                    if (Mouse.Captured == this)
                        Mouse.Capture(null);
                    Closed?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // This covers presses outside the subtree and presses directly on the control's own
            // surface not covered by a child. Both close the drop-down.
            if (Mouse.Captured == this && e.OriginalSource == this)
                IsDropDownOpen = false;
        }

        public bool IsEditable => false;
        public double MaxPopupWidth { get => MaxPopupWidthProperty.Get(this); set => MaxPopupWidthProperty.Set(this, value); }
        public bool IsDropDownOpen { get => IsDropDownOpenProperty.Get(this); set => IsDropDownOpenProperty.Set(this, value); }
        public object SelectionBoxContent { get => SelectionBoxContentProperty.Get(this); set => SelectionBoxContentProperty.Set(this, value); }
        public bool SelectionBoxContentIsClickable { get => SelectionBoxContentIsClickableProperty.Get(this); set => SelectionBoxContentIsClickableProperty.Set(this, value); }
    }
}
