/*
 * Shows the current status of a bound OperationStatusReporter. Setting Reporter calls SetReporter,
 * which subscribes to the reporter's PropertyChanged. Each Status change stores the status,
 * increments a generation count and raises change notifications for Presenter and
 * ShowCancelButton. The Presenter getter builds a presenter only when that count has moved: a
 * custom presenter from CreateCustomStatusPresenter comes first, then an error that has an
 * exception, then progress, and otherwise null.
 */
using MeldeTia;
using Dravidor.GUI.Portable.Controls.Status;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.Controls.Status
{
	/// <summary>
	/// Interaction logic for OperationStatusPresenter.xaml
	/// </summary>
	public partial class OperationStatusPresenter : UserControl
	{
		public OperationStatusPresenter()
		{
			InitializeComponent();
		}

		public bool ShowNonDismissableStatus { get => Controller.ShowNonDismissableStatus; set => Controller.ShowNonDismissableStatus = value; }
		public event EventHandler<CustomStatusPresenterEventArgs> CreateCustomStatusPresenter
		{
			add => Controller.CreateCustomStatusPresenter += value;
			remove => Controller.CreateCustomStatusPresenter -= value;
		}
		public class ControllerImpl : NotifyingModel
		{
			object _Presenter;
			public bool ShowNonDismissableStatus;

			public event EventHandler<CustomStatusPresenterEventArgs> CreateCustomStatusPresenter;
			public object Presenter
			{
				get
				{
					// Generation numbers let repeated reads reuse one presenter. After
					// SetReporter, _StatusGeneration is 1 and _PresenterGeneration is 0, so the
					// first read builds a presenter and sets it to 1. Later reads return the same
					// object until the next status change.
					int presenterGeneration = _StatusGeneration;
					if (_PresenterGeneration != presenterGeneration)
					{
						var e = new CustomStatusPresenterEventArgs(_Status);
						CreateCustomStatusPresenter?.Invoke(this, e);
						if (e.CustomPresenter != null)
							_Presenter = e.CustomPresenter;
						else if(_Status is global::MeldeTia.OperationStatusReporter.StatusBase.Error err && err.Exception!=null)
							_Presenter = new BasicStatusPresenter() { Status = new StatusReport(err.Exception) };
						else if(_Status is global::MeldeTia.OperationStatusReporter.StatusBase.Progress prg)
							_Presenter = new BasicStatusPresenter() { Status = new StatusReport(prg.Message, double.IsNaN(prg.Value) ? -1 : prg.Value) };
						else
							_Presenter = null;
						_PresenterGeneration = presenterGeneration;
					}
					return _Presenter;
				}
			}

			/// <summary>
			/// Hidden when there is no status, or when ShowNonDismissableStatus is set. That field
			/// raises no notification, so a new value of it shows up only at the next status
			/// change.
			/// </summary>
			public bool ShowCancelButton => (_Status?.ShowCancelButton ?? false) && !ShowNonDismissableStatus;

			OperationStatusReporter _Reporter;
			public void SetReporter(OperationStatusReporter reporter)
			{
				if (_Reporter != null)
					_Reporter.PropertyChanged -= Reporter_PropertyChanged;
				_Reporter = reporter;
				if (_Reporter != null)
					_Reporter.PropertyChanged += Reporter_PropertyChanged;
				// Calling the handler directly shows the new reporter's current status at once, or
				// a null presenter when the reporter is null.
				Reporter_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OperationStatusReporter.Status)));
			}

			int _StatusGeneration, _PresenterGeneration;
			OperationStatusReporter.StatusBase _Status;

			void Reporter_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if(e.PropertyName==nameof(OperationStatusReporter.Status))
				{
					_Status = _Reporter?.Status;
					_StatusGeneration++;
					RaisePropertyChanged(nameof(Presenter));
					RaisePropertyChanged(nameof(ShowCancelButton));
				}
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public static readonly DependencyProperty ReporterProperty = DependencyProperty.Register("Reporter", typeof(OperationStatusReporter), typeof(OperationStatusPresenter), new PropertyMetadata(null));
		public OperationStatusReporter Reporter
		{
			get { return (OperationStatusReporter)GetValue(ReporterProperty); }
			set { SetValue(ReporterProperty, value); }
		}

		private void CancelOrDismiss_Click(object sender, RoutedEventArgs e)
		{
			// With no reporter bound, the click does nothing.
			Reporter?.CancelOperationsOrDismissErrors();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ReporterProperty)
				Controller.SetReporter(e.NewValue as global::MeldeTia.OperationStatusReporter);
		}
	}
}
