/*
 * A completion popup that the host editor drives by forwarding keys to TryHandleKey. That method
 * moves the list selection and closes on Escape. It raises CommitRequested for Tab, and for Return
 * only when the controller reports a solid match. Show sizes the popup to fit above or below its
 * placement target on that screen, capped at 200, before opening it. A single click on an item
 * selects it and sets SolidMatch, and a double click commits. ControllerImpl holds the selected
 * index and the solid-match flag and raises PropertyChanged on each set.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for BasicCompletionPopup.xaml
	/// </summary>
	public partial class BasicCompletionPopup : Popup
	{
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public BasicCompletionPopup()
		{
			InitializeComponent();
		}

		public void Show(VerticalAlignment alignment, Point pt = default(Point))
		{
			// Opening twice does nothing, so the height is worked out only when the popup actually
			// opens.
			if (IsOpen)
				return;
			try
			{
				if (alignment == VerticalAlignment.Top)
				{
					// For Top, the available height runs from pt, converted to screen coordinates,
					// up to the top of that screen's working area. Example: Y 150 with
					// working-area top 0 gives MaxHeight 150.
					var scrPoint = PlacementTarget.PointToScreen(pt);
					var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)scrPoint.X, (int)scrPoint.Y));
					MaxHeight = Math.Min(200, (int)scrPoint.Y - screen.WorkingArea.Top);
				}
				else
				{
					// For other alignments it runs from the target's lower edge, after scaling its
					// height by the vertical device transform, down to the bottom of the working
					// area.
					double height = ((FrameworkElement)PlacementTarget).ActualHeight;
					var source = PresentationSource.FromVisual(this);
					height *= source.CompositionTarget.TransformToDevice.M22;
					var scrPoint = PlacementTarget.PointToScreen(new Point(0, height));
					var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)scrPoint.X, (int)scrPoint.Y));
					MaxHeight = Math.Min(200, screen.WorkingArea.Bottom - (int)scrPoint.Y);
				}
			}
			catch
			{
				// Any exception in the screen lookup, such as a missing placement target or
				// presentation source, falls back to the full 200.
				MaxHeight = 200;
			}
			IsOpen = true;
		}

		public static readonly DependencyProperty SessionProperty = DependencyProperty.Register("Session", typeof(ICompletionProvider), typeof(BasicCompletionPopup), new PropertyMetadata(null));
		public static readonly DependencyProperty SuggestionTemplateProperty = DependencyProperty.Register("SuggestionTemplate", typeof(DataTemplate), typeof(BasicCompletionPopup), new PropertyMetadata(null));
		public static readonly DependencyProperty TextForegroundProperty = DependencyProperty.Register("TextForeground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.WindowTextBrush));
		public static readonly DependencyProperty TextBackgroundProperty = DependencyProperty.Register("TextBackground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.ControlBrush));
		public static readonly DependencyProperty HighlightedTextForegroundProperty = DependencyProperty.Register("HighlightedTextForeground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.HighlightTextBrush));
		public static readonly DependencyProperty HighlightedTextBackgroundProperty = DependencyProperty.Register("HighlightedTextBackground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.HighlightBrush));
		public static readonly DependencyProperty HoveredTextForegroundProperty = DependencyProperty.Register("HoveredTextForeground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.HighlightTextBrush));
		public static readonly DependencyProperty HoveredTextBackgroundProperty = DependencyProperty.Register("HoveredTextBackground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.HighlightBrush));

		public ICompletionProvider Session
		{
			get { return (ICompletionProvider)GetValue(SessionProperty); }
			set { SetValue(SessionProperty, value); }
		}

		public DataTemplate SuggestionTemplate
		{
			get { return (DataTemplate)GetValue(SuggestionTemplateProperty); }
			set { SetValue(SuggestionTemplateProperty, value); }
		}

		public Brush TextForeground
		{
			get { return (Brush)GetValue(TextForegroundProperty); }
			set { SetValue(TextForegroundProperty, value); }
		}

		public Brush TextBackground
		{
			get { return (Brush)GetValue(TextBackgroundProperty); }
			set { SetValue(TextBackgroundProperty, value); }
		}

		public Brush HighlightedTextForeground
		{
			get { return (Brush)GetValue(HighlightedTextForegroundProperty); }
			set { SetValue(HighlightedTextForegroundProperty, value); }
		}

		public Brush HighlightedTextBackground
		{
			get { return (Brush)GetValue(HighlightedTextBackgroundProperty); }
			set { SetValue(HighlightedTextBackgroundProperty, value); }
		}

		public Brush HoveredTextForeground
		{
			get { return (Brush)GetValue(HoveredTextForegroundProperty); }
			set { SetValue(HoveredTextForegroundProperty, value); }
		}

		public Brush HoveredTextBackground
		{
			get { return (Brush)GetValue(HoveredTextBackgroundProperty); }
			set { SetValue(HoveredTextBackgroundProperty, value); }
		}

		public event EventHandler<CommitEventArgs> CommitRequested;

		public bool TryHandleKey(Key key)
		{
			if (!IsOpen)
				return false;
			// With an empty list only Escape is handled. Other keys return false, so the editor
			// processes them itself.
			if (listBox.Items.Count == 0 && key != Key.Escape)
				return false;

			switch (key)
			{
				case Key.Up:
					// From no selection (-1) or from index 0, this lands on 0.
					listBox.SelectedIndex = Math.Max(listBox.SelectedIndex - 1, 0);
					listBox.ScrollIntoView(listBox.SelectedItem);
					return true;
				case Key.Down:
					// From -1 this selects 0. At the last item it stays there: with 3 items, index
					// 2 stays 2.
					listBox.SelectedIndex = Math.Min(listBox.SelectedIndex + 1, listBox.Items.Count - 1);
					listBox.ScrollIntoView(listBox.SelectedItem);
					return true;
				case Key.Tab:
					CommitRequested?.Invoke(this, new CommitEventArgs { Key = key });
					return true;
				case Key.Return:
					// Without a solid match, Return is left to the editor instead of committing.
					if (!Controller.SolidMatch)
						return false;
					CommitRequested?.Invoke(this, new CommitEventArgs { Key = key });
					return true;
				case Key.Escape:
					IsOpen = false;
					return true;
				default:
					return false;
			}
		}

		private void Item_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Marking the event handled first keeps the ListBox from running its own mouse
			// handling. A second click commits whatever the first click selected.
			e.Handled = true;
			if (e.ClickCount >= 2)
			{
				CommitRequested?.Invoke(this, new CommitEventArgs { IsMouseTriggered = true });
				return;
			}
			// Walks up from the clicked element to its ListBoxItem container to find the item's
			// index.
			for (DependencyObject dep = (DependencyObject)sender; dep != null; dep = VisualTreeHelper.GetParent(dep))
			{
				if (dep is ListBoxItem item)
				{
					int index = listBox.ItemContainerGenerator.IndexFromContainer(item);
					listBox.SelectedIndex = index;
					Controller.SolidMatch = true;
					break;
				}
			}
		}

		public class CommitEventArgs : EventArgs
		{
			/// <summary>
			/// Set for keyboard commits. A double-click commit sets IsMouseTriggered and leaves Key
			/// at its default.
			/// </summary>
			public Key Key;
			public bool IsMouseTriggered;
		}

		public class ControllerImpl : INotifyPropertyChanged
		{
			private int _SelectedIndex;
			private bool _SolidMatch;

			public int SelectedIndex
			{
				get => _SelectedIndex;
				set
				{
					// Raises PropertyChanged even when the value is unchanged.
					_SelectedIndex = value;
					OnPropertyChanged("SelectedIndex");
				}
			}

			public bool SolidMatch
			{
				get => _SolidMatch;
				set
				{
					_SolidMatch = value;
					OnPropertyChanged("SolidMatch");
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			public void UpdateSelection(OpenState args)
			{
				SelectedIndex = args.Count;
				SolidMatch = args.IsOpen;
			}
		}
	}
}
