/*
 * Provides OK and Cancel buttons that close the enclosing window with a dialog result unless a
 * handler cancels. Each click builds a fresh CancellableEventArgs and raises OKClicked or
 * CancelClicked. If no handler set Cancel, it then walks up the visual tree to the first Window
 * and sets its DialogResult to true or false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	/// <summary>
	/// Interaction logic for OKCancelBar.xaml
	/// </summary>
	public partial class OKCancelBar : System.Windows.Controls.UserControl
	{
		public OKCancelBar()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The leading underscore makes the following letter the button's access key, and the same
		/// holds for the Cancel text.
		/// </summary>
		public static readonly DependencyProperty OKButtonTextProperty = DependencyProperty.Register(nameof(OKButtonText), typeof(string), typeof(OKCancelBar), new PropertyMetadata("_OK"));
		public string OKButtonText
		{
			get => (string)GetValue(OKButtonTextProperty);
			set => SetValue(OKButtonTextProperty, value);
		}

		public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register(nameof(CancelButtonText), typeof(string), typeof(OKCancelBar), new PropertyMetadata("_Cancel"));
		public string CancelButtonText
		{
			get => (string)GetValue(CancelButtonTextProperty);
			set => SetValue(CancelButtonTextProperty, value);
		}

		void SetDialogResult(bool value)
		{
			System.Windows.DependencyObject obj = this;
			while (obj != null)
			{
				if (obj is System.Windows.Window window)
				{
					try
					{
						// On a window shown with ShowDialog this closes it. On a window not shown
						// modally, WPF throws InvalidOperationException; that is ignored, so the
						// bar also works there but does nothing.
						window.DialogResult = value;
					}
					catch (InvalidOperationException)
					{
					}
					// Stops at the nearest Window even if setting the result failed.
					break;
				}
				else
					obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
			}
		}


		public event EventHandler<CancellableEventArgs> OKClicked;
		public event EventHandler<CancellableEventArgs> CancelClicked;

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			var args = new CancellableEventArgs();
			OKClicked?.Invoke(this, args);
			if (!args.Cancel)
				SetDialogResult(true);
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			var args = new CancellableEventArgs();
			CancelClicked?.Invoke(this, args);
			if (!args.Cancel)
				SetDialogResult(false);
		}

		public class CancellableEventArgs : EventArgs
		{
			/// <summary>
			/// Any handler that sets this to true keeps the window open. Later handlers receive the
			/// same instance and can read or change it.
			/// </summary>
			public bool Cancel;
		}

		public static readonly DependencyProperty OKButtonEnabledProperty = DependencyProperty.Register(nameof(OKButtonEnabled), typeof(bool), typeof(OKCancelBar), new PropertyMetadata(true));

		public bool OKButtonEnabled
		{
			get => (bool)GetValue(OKButtonEnabledProperty);
			set => SetValue(OKButtonEnabledProperty, value);
		}

		public static readonly DependencyProperty OKButtonVisibilityProperty = DependencyProperty.Register(nameof(OKButtonVisibility), typeof(Visibility), typeof(OKCancelBar), new PropertyMetadata(Visibility.Visible));

		public Visibility OKButtonVisibility
		{
			get => (Visibility)GetValue(OKButtonVisibilityProperty);
			set => SetValue(OKButtonVisibilityProperty, value);
		}
	}
}
