/*
 * Shows a ContextMenu or Popup under the control when its inner ToggleButton becomes checked, and
 * unchecks that toggle again when the drop-down closes. ToggleButton_Checked stores the toggle in
 * _ToggleButton. OnDropDownClosed later reads it through either of the two Closed handlers, so the
 * toggle must be checked before any close can reset it. The inner button either raises
 * InnerButtonClicked or, when InnerButtonShowsPopup is true, checks the toggle so the drop-down
 * opens through the same path. The brush properties are exposed for the XAML to bind.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	/// <summary>
	/// Interaction logic for DropDownButton.xaml
	/// </summary>
	public partial class DropDownButton : UserControl
	{
		public DropDownButton()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty MouseOverForegroundProperty = DependencyProperty.Register(nameof(MouseOverForeground), typeof(Brush), typeof(DropDownButton));
		public Brush MouseOverBackground
		{
			get => (Brush)GetValue(MouseOverBackgroundProperty);
			set => SetValue(MouseOverBackgroundProperty, value);
		}

		public static readonly DependencyProperty MouseOverBackgroundProperty = DependencyProperty.Register(nameof(MouseOverBackground), typeof(Brush), typeof(DropDownButton));
		public Brush MouseOverForeground
		{
			get => (Brush)GetValue(MouseOverForegroundProperty);
			set => SetValue(MouseOverForegroundProperty, value);
		}

		public static readonly DependencyProperty MouseOverBorderProperty = DependencyProperty.Register(nameof(MouseOverBorder), typeof(Brush), typeof(DropDownButton));
		public Brush MouseOverBorder
		{
			get => (Brush)GetValue(MouseOverBorderProperty);
			set => SetValue(MouseOverBorderProperty, value);
		}

		public static readonly DependencyProperty MouseDownBackgroundProperty = DependencyProperty.Register(nameof(MouseDownBackground), typeof(Brush), typeof(DropDownButton));
		public Brush MouseDownBackground
		{
			get => (Brush)GetValue(MouseDownBackgroundProperty);
			set => SetValue(MouseDownBackgroundProperty, value);
		}

		/// <summary>
		/// Holds the drop-down content. Only a ContextMenu or a Popup is opened; any other value
		/// leaves the toggle checked with nothing shown.
		/// </summary>
		public static readonly DependencyProperty DropDownProperty = DependencyProperty.Register(nameof(DropDown), typeof(object), typeof(DropDownButton), new PropertyMetadata(null));

		public object DropDown
		{
			get => GetValue(DropDownProperty);
			set => SetValue(DropDownProperty, value);
		}

		private void ToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			_ToggleButton = sender as ToggleButton;
			if (DropDown is ContextMenu context)
			{
				context.PlacementTarget = this;
				context.Placement = PlacementMode.Bottom;
				// Removing before adding keeps exactly one subscription, so repeated openings run
				// OnDropDownClosed only once per close.
				context.Closed -= this.DropDown_Closed;
				context.Closed += this.DropDown_Closed;
				// The toggle ignores clicks while the menu is open, so only the menu closing,
				// which restores hit testing, can uncheck it.
				_ToggleButton.IsHitTestVisible = false;
				context.IsOpen = true;
			}
			else if (DropDown is Popup popup)
			{
				popup.PlacementTarget = this;
				popup.Placement = PlacementMode.Bottom;
				popup.Closed -= this.DropDownPopup_Closed;
				popup.Closed += this.DropDownPopup_Closed;
				_ToggleButton.IsHitTestVisible = false;
				popup.IsOpen = true;
			}
		}

		private void DropDownPopup_Closed(object sender, EventArgs e)
		{
			OnDropDownClosed();
		}

		private void DropDown_Closed(object sender, RoutedEventArgs e)
		{
			OnDropDownClosed();
		}

		private void OnDropDownClosed()
		{
			var toggle = _ToggleButton;
			if (toggle != null)
			{
				// Unchecking here lets the next click raise Checked again and reopen the
				// drop-down.
				toggle.IsChecked = false;
				toggle.IsHitTestVisible = true;
			}
		}

		private ToggleButton _ToggleButton;
		public event RoutedEventHandler InnerButtonClicked;

		public static readonly DependencyProperty InnerButtonShowsPopupProperty = DependencyProperty.Register(nameof(InnerButtonShowsPopup), typeof(bool), typeof(DropDownButton));
		public bool InnerButtonShowsPopup
		{
			get => (bool)GetValue(InnerButtonShowsPopupProperty);
			set => SetValue(InnerButtonShowsPopupProperty, value);
		}

		public static readonly DependencyProperty InnerButtonEnabledProperty = DependencyProperty.Register(nameof(InnerButtonEnabled), typeof(bool), typeof(DropDownButton), new PropertyMetadata(true));
		public bool InnerButtonEnabled
		{
			get => (bool)GetValue(InnerButtonEnabledProperty);
			set => SetValue(InnerButtonEnabledProperty, value);
		}

		private void OnInnerButtonClicked(object sender, RoutedEventArgs e)
		{
			if (InnerButtonShowsPopup)
			{
				// Checking the enclosing toggle raises its Checked event, which opens the
				// drop-down just as a click on the toggle would. If no toggle is found, nothing
				// happens.
				if (VisualTreeExtensions.FindLogicalAncestor<ToggleButton>(sender as FrameworkElement) is ToggleButton toggle)
					toggle.IsChecked = true;
			}
			else
				InnerButtonClicked?.Invoke(this, e);
		}
	}
}
