/*
 * Shows a description for a file location, with a link button that calls the model's Activate.
 * With no explicit parent popup, a 200 ms timer started on Loaded opens a second Popup over
 * linkButton that holds a copy of the button showing the location label; it is closed on Unloaded.
 * With an explicit parent popup, a mouse press on that popup while the pointer is over linkButton
 * triggers the link instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GardaTec.Suggestions
{
	/// <summary>
	/// Interaction logic for SuggestionDescriptionPopup.xaml
	/// </summary>
	public partial class SuggestionDescriptionPopup : UserControl
	{
		public SuggestionDescriptionPopup(AppHost host, IFileLocation location, Popup explicitParentPopup = null)
		{
			Model = new SuggestionDescriptionModel(location);
			InitializeComponent();

			Loaded += SuggestionDescriptionPopup_Loaded;
			Unloaded += SuggestionDescriptionPopup_Unloaded;

			if(explicitParentPopup == null)
			{
				// The timer is created only when there is no explicit parent popup, so the overlay
				// is used only in that case.
				_HyperlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
				_HyperlinkTimer.Tick += _HyperlinkTimer_Tick;
			}
			else
			{
				explicitParentPopup.PreviewMouseDown += ExplicitPopup_PreviewMouseDown;
			}

			host.Theme.ApplyResources(this);
		}

		///<summary>Activates the link when a mouse button is pressed over it</summary>
		private void ExplicitPopup_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if(linkButton.IsMouseOver)
				Button_Click(sender, e);
		}

		private void _HyperlinkTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				// The timer is disabled at the start of the tick, so it fires once after each
				// Loaded.
				_HyperlinkTimer.IsEnabled = false;
				if(!IsLoaded)
					return;

				var btn = new Button { Style = linkButton.Style, Content = (DataContext as SuggestionDescriptionModel)?.LocationLabel };
				Brush popupBrush = null;
				// The copied button triggers the link only when an ancestor Border is found; that
				// border's background also becomes the overlay's background.
				var brd = TreeHelpers.FindVisualAncestor<Border>(this);
				if(brd != null)
				{
					btn.PreviewMouseDown += Btn_PreviewMouseDown;
					popupBrush = brd.Background;
				}

				_Popup = new System.Windows.Controls.Primitives.Popup
				{
					Child = new Border { Background = popupBrush, Child = btn },
					CustomPopupPlacementCallback = (s, t, u) => new CustomPopupPlacement[] { new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical) },
					Placement = PlacementMode.Custom,
					PlacementTarget = linkButton,
					IsOpen = true,
					PopupAnimation = PopupAnimation.Fade,
				};
			}
			catch
			{//Ignore all timer errors
			}
		}

		private void Btn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			Button_Click(sender, e);
		}

		private void SuggestionDescriptionPopup_Unloaded(object sender, RoutedEventArgs e)
		{
			// Closes and releases the overlay popup when the control leaves the tree.
			if(_Popup != null)
			{
				_Popup.IsOpen = false;
				_Popup = null;
				if(_HyperlinkTimer != null)
					_HyperlinkTimer.IsEnabled = false;
			}
		}

		private void SuggestionDescriptionPopup_Loaded(object sender, RoutedEventArgs e)
		{
			if(_HyperlinkTimer != null)
				_HyperlinkTimer.IsEnabled = true;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Activate();
			}
			catch(Exception ex) { AppHost.Report(this, ex); }
		}

		Popup _Popup;
		DispatcherTimer _HyperlinkTimer;

		public SuggestionDescriptionModel Model { get; private set; }
	}
}

/// <summary>
/// Maps the location's Directory, FileName and Extension to description, hint and label text;
/// Activate calls Validate on the location.
/// </summary>
public class SuggestionDescriptionModel
{
	readonly IFileLocation _Location;

	public SuggestionDescriptionModel(IFileLocation location)
	{
		_Location = location;
	}

	public string Description { get { return _Location.Directory; } }
	public string LocationHint { get { return _Location.FileName; } }
	public string LocationLabel { get { return _Location.Extension; } }

	public void Activate()
	{
		_Location.Validate();
	}
}
