/*
 * Keeps a text editor in step with a bound Value of any type and shows conversion failures as
 * error text. Changes to Value or Converter flow into Controller.Text through the Converter's
 * Convert or through Convert.ChangeType. Edits to Controller.Text flow back through ConvertBack or
 * ChangeType, into the type of the property that Value is bound to. The shared _UpdateInProgress
 * counter stops each direction from re-triggering the other. IsEditable is copied into the
 * controller, which exposes matching editor and viewer visibilities.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for TextFieldWithError.xaml
	/// </summary>
	public partial class TextFieldWithError : UserControl
	{
		public ControllerImpl Controller { get; }
		public TextFieldWithError()
		{
			this.Controller = new ControllerImpl();
			// The handler is attached before InitializeComponent, so any Text set while the XAML
			// loads is already routed back toward Value.
			Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}

		/// <summary>
		/// A re-entrancy counter shared by both conversion directions. While it is above zero, a
		/// conversion is running and the change it causes in the other direction is ignored. For
		/// example, setting Value updates Controller.Text, and that Text notification would
		/// otherwise be converted straight back into Value.
		/// </summary>
		int _UpdateInProgress;

		public class ControllerImpl : INotifyPropertyChanged
		{
			string _Text;
			string _ErrorText;

			public event PropertyChangedEventHandler PropertyChanged;
			private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			
			public string Text 
			{ 
				get => _Text;
				set 
				{ 
					_Text = value;
					OnPropertyChanged(nameof(Text));
				}
			}

			public string ErrorText
			{
				get => _ErrorText;
				set
				{
					// Equal values raise no notification, so repeated successful conversions that
					// each set null do not re-notify.
					if (value == _ErrorText)
						return;
					_ErrorText = value;
					OnPropertyChanged(nameof(ErrorText));
				}
			}

			/// <summary>
			/// Hidden rather than Collapsed, so the editor and the viewer keep their layout space
			/// when they swap.
			/// </summary>
			public Visibility EditorVisibility => IsEditable ? Visibility.Visible : Visibility.Hidden;
			public Visibility ViewerVisibility => IsEditable ? Visibility.Hidden : Visibility.Visible;

			bool _IsEditable = true;
			public bool IsEditable 
			{ 
				get => _IsEditable; 
				set
				{
					// EditorVisibility and ViewerVisibility are computed from IsEditable, so both
					// have to be announced together with it.
					_IsEditable = value;
					OnPropertyChanged(nameof(IsEditable));
					OnPropertyChanged(nameof(EditorVisibility));
					OnPropertyChanged(nameof(ViewerVisibility));
				}
			}
		}

		#region Value dependency property

		/// <summary>
		/// Main value of the field
		/// </summary>
		public object Value
		{
			get { return (object)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		/// <summary>
		/// Main value of the field
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(TextFieldWithError), new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		#endregion

		#region IsEditable dependency property

		/// <summary>
		/// Determines if the field can be edited
		/// </summary>
		public bool IsEditable
		{
			get { return (bool)GetValue(IsEditableProperty); }
			set { SetValue(IsEditableProperty, value); }
		}

		/// <summary>
		/// Determines if the field can be edited
		/// </summary>
		public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register("IsEditable", typeof(bool), typeof(TextFieldWithError), new PropertyMetadata(true));
		#endregion

		#region Converter dependency property

		/// <summary>
		/// Converter to use when converting between the value and text
		/// </summary>
		public IValueConverter Converter
		{
			get { return (IValueConverter)GetValue(ConverterProperty); }
			set { SetValue(ConverterProperty, value); }
		}

		/// <summary>
		/// Converter to use when converting between the value and text
		/// </summary>
		public static readonly DependencyProperty ConverterProperty = DependencyProperty.Register("Converter", typeof(IValueConverter), typeof(TextFieldWithError), new PropertyMetadata(null));
		#endregion



		private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == nameof(ControllerImpl.Text))
			{
				if (_UpdateInProgress > 0)
					return;
				try
				{
					_UpdateInProgress++;
					var converter = this.Converter;
					// The conversion target type is taken from the property at the other end of
					// Value's binding, not from Value's current content. Any exception from here
					// on ends in the catch below.
					var bexpr = new DependencyValueHelper(this.GetBindingExpression(ValueProperty), null);
					object newValue;
					if (converter != null)
						newValue = converter.ConvertBack(Controller.Text, bexpr.boundProperty.PropertyType, null, System.Globalization.CultureInfo.CurrentCulture);
					else
						newValue = Convert.ChangeType(Controller.Text, bexpr.boundProperty.PropertyType);
					bexpr.SetValue(newValue);
					Controller.ErrorText = null;
				}
				catch(Exception ex)
				{
					// On failure Value keeps its previous content and the typed text stays as it
					// is; only ErrorText changes.
					Controller.ErrorText = ex.Message;
				}
				finally
				{
					_UpdateInProgress--;
				}
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// A new Converter re-renders the current Value, because the text depends on both of
			// them.
			if(e.Property == ValueProperty || e.Property == ConverterProperty)
			{
				if (_UpdateInProgress > 0)
					return;
				try
				{
					_UpdateInProgress++;
					var converter = this.Converter;
					if (converter != null)
						Controller.Text = converter.Convert(this.Value, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture)?.ToString();
					else
						Controller.Text = Convert.ChangeType(this.Value, typeof(string))?.ToString();
					Controller.ErrorText = null;
				}
				catch(Exception ex)
				{
					// A Value that cannot be rendered shows empty text together with the error.
					Controller.Text = "";
					Controller.ErrorText = ex.Message;
				}
				finally
				{
					_UpdateInProgress--;
				}
			}

			if(e.Property == IsEditableProperty)
			{
				// Both the dependency property and the controller default to editable, so only
				// explicit changes need to be copied across.
				if (e.NewValue is bool b)
					Controller.IsEditable = b;
			}
		}
	}
}
