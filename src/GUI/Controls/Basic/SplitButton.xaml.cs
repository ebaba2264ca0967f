/*
 * A button with a primary part and a drop-down part separated by a shape whose Loaded handler
 * stores it; a left-button release right of that shape's origin counts as a drop-down click. Each
 * click builds event arguments with an action a handler may change, then toggles IsChecked or
 * opens the drop-down. DropDown may hold a ContextMenu, a SplitButtonOptionCollection turned into
 * a list box whose selection raises the chosen option's Clicked, or any other UIElement wrapped in
 * a bordered Popup. IsDropDownOpen both reports and drives the drop-down, and a counter keeps the
 * changes made inside ShowDropDown and OnDropDownClosed from re-entering.
 */
using Dravidor;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

public class SplitButtonClickEventArgs : EventArgs
{
	/// <summary>
	/// HandleClick fills this from the drop-down flag, so Click is raised only for primary-part
	/// clicks.
	/// </summary>
	public readonly bool Handled;
	private SplitButtonAction _Action;

	/// <summary>
	/// Settable so a Click handler can replace the action that HandleClick performs afterwards.
	/// </summary>
	public SplitButtonAction Action { get => _Action; set => _Action = value; }

	public SplitButtonClickEventArgs(bool handled, SplitButtonAction action)
	{
		Handled = handled;
		Action = action;
	}
}

public class DropDownOpeningEventArgs : EventArgs
{
	public readonly object DropDownElement;
	public DropDownOpeningEventArgs(object dropDownElement)
	{
		DropDownElement = dropDownElement;
	}
}

[ContentProperty("Options")]
public class SplitButtonOptionCollection
{
	/// <summary>
	/// Readonly list that XAML content fills through the Options property; the constructor copies a
	/// given array into it.
	/// </summary>
	private readonly List<SplitButtonOption> _Options = new List<SplitButtonOption>();

	public SplitButtonOptionCollection() { }
	public SplitButtonOptionCollection(SplitButtonOption[] options)
	{
		foreach (var opt in options)
			Options.Add(opt);
	}

	public List<SplitButtonOption> Options { get { return _Options; } }
}

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class SplitButtonOption
	{
		public event EventHandler Clicked;

		public ImageSource Icon { get; set; }
		public int IconSize { get; set; } = 32;
		public string Text { get; set; }

		internal void RaiseClicked()
		{
			Clicked?.Invoke(this, EventArgs.Empty);
		}

		public override string ToString()
		{
			return Text;
		}
	}

	public class SplitButtonOptionListBox : AdvancedListBox
	{
		/// <summary>
		/// A fresh list box is created on each opening, starting with no selection, so picking any
		/// option raises SelectionChanged; exceptions from the option handler are passed to
		/// AppHost.Report rather than escaping.
		/// </summary>
		public SplitButtonOptionListBox(SplitButton owner, SplitButtonOptionCollection split)
		{
			ItemTemplate = owner.SingleOptionTemplate;
			ItemsSource = split.Options;
			SelectionChanged += (s, e) =>
			{
				try
				{
					if (SelectedItem is SplitButtonOption o)
						owner.HandleOptionClick(o);
				}
				catch (Exception ex)
				{
					AppHost.Report(this, ex);
				}
			};
		}
	}

	/// <summary>
	/// Interaction logic for SplitButton.xaml
	/// </summary>
	public partial class SplitButton : ContentControl
	{
		public SplitButton()
		{
			InitializeComponent();
		}

		public static readonly TypedDependencyProperty<bool> IsCheckedProperty = PropertyRegistrar<bool>.Register2<SplitButton>("IsChecked", false, RenderOptions2.Antialias);
		public bool IsChecked
		{
			get { return IsCheckedProperty.GetValue(this); }
			set { IsCheckedProperty.SetValue(this, value); }
		}
		public static readonly TypedDependencyProperty<bool> IsPressedProperty = PropertyRegistrar<bool>.Register2<SplitButton>("IsPressed", false, RenderOptions2.None);
		public bool IsPressed
		{
			get { return IsPressedProperty.GetValue(this); }
			set { IsPressedProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<object> DropDownProperty = PropertyRegistrar<object>.Register2<SplitButton>("DropDown", null, RenderOptions2.None);
		public object DropDown
		{
			get { return DropDownProperty.GetValue(this); }
			set { DropDownProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<bool> IsDropDownOpenProperty = PropertyRegistrar<bool>.Register2<SplitButton>("IsDropDownOpen", false, RenderOptions2.Antialias);
		public bool IsDropDownOpen
		{
			get { return IsDropDownOpenProperty.GetValue(this); }
			set { IsDropDownOpenProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<DataTemplate> SingleOptionTemplateProperty = PropertyRegistrar<DataTemplate>.Register2<SplitButton>("SingleOptionTemplate", null, RenderOptions2.None);
		public DataTemplate SingleOptionTemplate
		{
			get { return SingleOptionTemplateProperty.GetValue(this); }
			set { SingleOptionTemplateProperty.SetValue(this, value); }
		}

		public SplitButtonAction PrimaryClickAction { get; set; }
		public SplitButtonAction DropDownClickAction { get; set; } = SplitButtonAction.ShowPopup;

		Shape _Splitter;
		/// <summary>
		/// IsPressed set here is what lets the button-up handler treat the release as a click.
		/// </summary>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			IsPressed = true;
		}
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if (IsPressed)
			{
				IsPressed = false;
				// Position is relative to the splitter, so X above zero means right of its left
				// edge: with the splitter at x 80 and the mouse at x 100, X is 20 and the
				// drop-down path runs. Before the splitter has loaded, every click goes to the
				// primary path.
				HandleClick(_Splitter != null && e.GetPosition(_Splitter).X > 0);
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only outside changes act; while the counter is above zero the change comes from
			// ShowDropDown or OnDropDownClosed and must not open or close again.
			if (IsDropDownOpenProperty.IsEqualTo(e.Property) && _ProcessingDropDownEvent == 0)
			{
				if ((e.NewValue is bool isOpen))
				{
					if (isOpen)
						ShowDropDown();
					else
						CloseDropDown();
				}
			}
		}

		private void HandleClick(bool forDropDown)
		{
			// Example: a primary click with PrimaryClickAction ToggleChecked raises Click, then
			// flips IsChecked unless the handler changed Action; a drop-down click skips Click and
			// with the default ShowPopup opens the drop-down.
			var Args = new SplitButtonClickEventArgs(forDropDown, forDropDown ? DropDownClickAction : PrimaryClickAction);
			if (!Args.Handled)
				Click?.Invoke(this, Args);

			if (Args.Action == SplitButtonAction.ToggleChecked)
				IsChecked = !IsChecked;
			else if (Args.Action == SplitButtonAction.ShowPopup)
			{
				ShowDropDown();
			}
		}

		private void CloseDropDown()
		{
			// A ContextMenu is not a Popup, so one opened earlier is left as it is here.
			if (_LastKnownPopup is Popup p && p.IsOpen)
				p.IsOpen = false;
		}

		public bool TrimPopupPadding { get; set; }
		int _ProcessingDropDownEvent;
		void ShowDropDown()
		{
			// Any popup still open from an earlier opening is closed before a new one is built.
			CloseDropDown();
			try
			{
				// Raised so that setting IsDropDownOpen to true below does not call ShowDropDown
				// again through OnPropertyChanged.
				_ProcessingDropDownEvent++;
				var dropDown = DropDown;
				bool wasList = false;
				if(dropDown is SplitButtonOptionCollection split)
				{
					dropDown = new SplitButtonOptionListBox(this, split);
				}
				else
					wasList = true;

				if (dropDown is ContextMenu cm)
				{
					cm.PlacementTarget = this;
					cm.Placement = PlacementMode.Bottom;
					// The handler removes itself, so reopening the same menu does not stack Closed
					// handlers.
					RoutedEventHandler onClosed = null;
					onClosed = (s, e) =>
					{
						cm.Closed -= onClosed;
						if (_LastKnownPopup == cm)
							_LastKnownPopup = null;
						OnDropDownClosed();
					};
					cm.Closed += onClosed;
					DropDownOpening?.Invoke(this, new DropDownOpeningEventArgs(cm));
					IsDropDownOpen = true;
					cm.IsOpen = true;
					_LastKnownPopup = cm;
				}
				else if (dropDown is UIElement ue)
				{
					Popup mainPopup;

					if (wasList)
					{
						mainPopup = new Popup();

						mainPopup.Child = new Border { Child = new ContentControl { Content = ue } };
						var border = mainPopup.Child as Border;

						if(TrimPopupPadding)
							border.Padding = new Thickness(0, 0, 0, 0);
					}
					else
						mainPopup = new Popup { Child = ue };


					mainPopup.PlacementTarget = this;
					// With StaysOpen false the popup closes on a click outside it, which raises
					// Closed and resets IsDropDownOpen.
					mainPopup.StaysOpen = false;

					mainPopup.PopupAnimation = PopupAnimation.Slide;
					mainPopup.Closed += (s, e) =>
					{
						// The equality check keeps a newer popup's reference when an older one
						// closes later; the child is then detached from this popup.
						if (_LastKnownPopup == mainPopup)
							_LastKnownPopup = null;
						mainPopup.Child = null;
						OnDropDownClosed();
					};

					DropDownOpening?.Invoke(this, new DropDownOpeningEventArgs(mainPopup));
					IsDropDownOpen = true;
					mainPopup.IsOpen = true;
					_LastKnownPopup = mainPopup;
				}
			}
			finally
			{
				_ProcessingDropDownEvent--;
			}
		}

		void OnDropDownClosed()
		{
			try
			{
				// Raised so that setting IsDropDownOpen to false does not call CloseDropDown
				// through OnPropertyChanged.
				_ProcessingDropDownEvent++;
				IsDropDownOpen = false;
				DropDownClosed?.Invoke(this, EventArgs.Empty);
			}
			finally
			{
				_ProcessingDropDownEvent--;
			}
		}

		/// <summary>
		/// Last opened ContextMenu or Popup, typed as object because the two share no common type
		/// here.
		/// </summary>
		object _LastKnownPopup;

		public event EventHandler<SplitButtonClickEventArgs> Click;
		public event EventHandler<DropDownOpeningEventArgs> DropDownOpening;
		public event EventHandler DropDownClosed;

		private void Splitter_Loaded(object sender, RoutedEventArgs e)
		{
			_Splitter = sender as Shape;
		}

		internal void HandleOptionClick(SplitButtonOption option)
		{
			// With the counter at zero, this property change calls CloseDropDown before the
			// option's Clicked event is raised.
			IsDropDownOpen = false;
			option.RaiseClicked();
		}
	}
}
