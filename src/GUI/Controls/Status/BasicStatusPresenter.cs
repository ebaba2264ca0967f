/*
 * Shows a StatusReport with progress, a details action and a cancel event. A nested NotifyingModel
 * controller turns FixedProgressBarWidth into a first-column width and a horizontal progress bar
 * alignment that bindings can follow. The controller is set once after construction, with the
 * default of 200, and again whenever the width property changes. Clicking details opens an error
 * message box on the host found from this control, and clicking cancel only re-raises
 * CancelClicked.
 */
using Microsoft.Win32;
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using MeldeTia;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor;
using Dravidor.GUI.Portable;

namespace Dravidor.GUI.Portable.Controls.Status
{
	/// <summary>
	/// Interaction logic for BasicStatusPresenter.xaml
	/// </summary>
	public partial class BasicStatusPresenter : UserControl
	{
		public class ControllerImpl : NotifyingModel
		{
			private GridLength _FirstColumnWidth = new GridLength(1, GridUnitType.Star);
			public GridLength FirstColumnWidth
			{
				get { return _FirstColumnWidth; }
				private set { _FirstColumnWidth = value; RaisePropertyChanged("FirstColumnWidth"); }
			}

			HorizontalAlignment _HorizontalProgressBarAlignment;
			public HorizontalAlignment HorizontalProgressBarAlignment
			{
				get { return _HorizontalProgressBarAlignment; }
				private set { _HorizontalProgressBarAlignment = value; RaisePropertyChanged("HorizontalProgressBarAlignment"); }
			}

			/// <summary>
			/// Only whether the width is NaN matters here: NaN makes the first column Auto and
			/// stretches the bar, while 200 or any other number gives a one-star column with the
			/// bar aligned left. The number itself is not stored.
			/// </summary>
			internal void ApplyProgressBarWidth(double realWidth)
			{
				if (double.IsNaN(realWidth))
				{
					FirstColumnWidth = GridLength.Auto;
					HorizontalProgressBarAlignment = HorizontalAlignment.Stretch;
				}
				else
				{
					FirstColumnWidth = new GridLength(1, GridUnitType.Star);
					HorizontalProgressBarAlignment = HorizontalAlignment.Left;
				}
			}
		}

		/// <summary>
		/// One controller per control, created with the instance and never replaced.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public BasicStatusPresenter()
		{
			InitializeComponent();
			// Applied after InitializeComponent so the controller starts in the state that matches
			// the default width.
			Controller.ApplyProgressBarWidth(FixedProgressBarWidth);
		}

		public static readonly TypedDependencyProperty<bool> ShowCancelButtonForStatusProperty = PropertyRegistrar<bool>.Register2<BasicStatusPresenter>("ShowCancelButtonForStatus", false, RenderOptions2.None);
		public bool ShowCancelButtonForStatus
		{
			get { return ShowCancelButtonForStatusProperty.GetValue(this); }
			set { ShowCancelButtonForStatusProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<StatusReport> StatusProperty = PropertyRegistrar<StatusReport>.Register2<BasicStatusPresenter>("Status", null, RenderOptions2.None);
		public StatusReport Status
		{
			get { return StatusProperty.GetValue(this); }
			set { StatusProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<double> FixedProgressBarWidthProperty = PropertyRegistrar<double>.Register2<BasicStatusPresenter>("FixedProgressBarWidth", 200.0, RenderOptions2.None);
		public double FixedProgressBarWidth
		{
			get { return FixedProgressBarWidthProperty.GetValue(this); }
			set { FixedProgressBarWidthProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<double> MinimumProgressBarHeightProperty = PropertyRegistrar<double>.Register2<BasicStatusPresenter>("MinimumProgressBarHeight", 0.0, RenderOptions2.None);
		public double MinimumProgressBarHeight
		{
			get { return MinimumProgressBarHeightProperty.GetValue(this); }
			set { MinimumProgressBarHeightProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<VerticalAlignment> VerticalProgressBarAlignmentProperty = PropertyRegistrar<VerticalAlignment>.Register2<BasicStatusPresenter>("VerticalProgressBarAlignment", VerticalAlignment.Stretch, RenderOptions2.None);
		public VerticalAlignment VerticalProgressBarAlignment
		{
			get { return VerticalProgressBarAlignmentProperty.GetValue(this); }
			set { VerticalProgressBarAlignmentProperty.SetValue(this, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// The controller is updated before the base call runs, on every change of the width
			// property.
			if (FixedProgressBarWidthProperty.IsEqualTo(e.Property))
				Controller.ApplyProgressBarWidth(FixedProgressBarWidth);

			base.OnPropertyChanged(e);
		}
		private void ShowDetails_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The status comes from the clicked element's DataContext, not from the Status
				// property; without details or without a host the click does nothing.
				var fe = sender as FrameworkElement;
				var status = fe?.DataContext as StatusReport;
				string details = status?.Details;
				if (details == null)
					return;

				var host = AppHost.FindHost(this, true);
				if (host == null)
					return;

				MessageBoxRequest request = new MessageBoxRequest(status.Text, Month.January, CommonMessageBoxImageType.Error, null);
				request.ExpandDetails = true;
				// The details function returns the captured string regardless of the service
				// passed in.
				request.SetDetails("show details", service => details);
				host.Messages.Show(request);
			}
			catch (Exception ex)
			{
				// Exceptions go to AppHost.ReportUnhandled rather than propagating out of the
				// click handler.
				AppHost.ReportUnhandled(ex);
			}
		}

		public static readonly TypedDependencyProperty<TextWrapping> TextWrappingProperty = PropertyRegistrar<TextWrapping>.Register2<BasicStatusPresenter>("TextWrapping", TextWrapping.NoWrap, RenderOptions2.None);
		public TextWrapping TextWrapping
		{
			get { return TextWrappingProperty.GetValue(this); }
			set { TextWrappingProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<bool> ShowProgressAsIconProperty = PropertyRegistrar<bool>.Register2<BasicStatusPresenter>("ShowProgressAsIcon", false, RenderOptions2.None);
		public bool ShowProgressAsIcon
		{
			get { return ShowProgressAsIconProperty.GetValue(this); }
			set { ShowProgressAsIconProperty.SetValue(this, value); }
		}

		public event EventHandler CancelClicked;

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			// Passes the clicked element as sender, not this control.
			CancelClicked?.Invoke(sender, e);
		}
	}
}
