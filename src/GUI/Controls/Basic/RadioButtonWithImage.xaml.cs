/*
 * A radio button with text, an image, an image size and a suffix, whose XAML part is loaded by
 * InitializeComponent. Setting IsRecommended writes a suffix of " (recommended)" or null, and the
 * suffix is announced through INotifyPropertyChanged, not as a dependency property. On runtimes
 * whose major version is below 4, the property-change override also keeps a snapshot of the
 * IsChecked binding and, when a change leaves IsChecked unbound, writes the new value and binds
 * again with the same Binding.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// Interaction logic for RadioButtonWithImage.xaml
	/// </summary>
	public partial class RadioButtonWithImage : RadioButton, INotifyPropertyChanged
	{
		public RadioButtonWithImage()
		{
			InitializeComponent();
		}

		//There are unresolved binding issues that appeared only on .NET3, so we fix by rebinding IsChecked that appeared later on
		private static bool NeedsVersionWorkaround = Environment.Version.Major < 4;

		public static readonly TypedDependencyProperty<string> TextProperty = PropertyRegistrar<string>.Register2<RadioButtonWithImage>("Text", null, RenderOptions2.None);
		public string Text
		{
			get { return TextProperty.GetValue(this); }
			set { TextProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Plain backing field: the setter raises PropertyChanged on every assignment, even when
		/// the value is unchanged.
		/// </summary>
		private string _Suffix;
		public string Suffix
		{
			get { return _Suffix; }
			set
			{
				_Suffix = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Suffix"));
			}
		}

		public static readonly TypedDependencyProperty<bool> IsRecommendedProperty = PropertyRegistrar<bool>.Register2<RadioButtonWithImage>("IsRecommended", false, RenderOptions2.None);
		public bool IsRecommended
		{
			get { return IsRecommendedProperty.GetValue(this); }
			set { IsRecommendedProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<ImageSource> ImageProperty = PropertyRegistrar<ImageSource>.Register2<RadioButtonWithImage>("Image", null, RenderOptions2.None);
		public ImageSource Image
		{
			get { return ImageProperty.GetValue(this); }
			set { ImageProperty.SetValue(this, value); }
		}


		/// <summary>
		/// Defaults to 32; the value is stored as an int.
		/// </summary>
		public static readonly TypedDependencyProperty<int> ImageSizeProperty = PropertyRegistrar<int>.Register2<RadioButtonWithImage>("ImageSize", 32, RenderOptions2.None);
		public int ImageSize
		{
			get { return ImageSizeProperty.GetValue(this); }
			set { ImageSizeProperty.SetValue(this, value); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Snapshot of the IsChecked binding taken while it was bound; used to restore the binding
		/// once a change has cleared it.
		/// </summary>
		DependencyValueHelper _IsCheckedBinding;
		/// <summary>
		/// Guards against re-entry: SetValue and SetBinding inside the workaround raise IsChecked
		/// changes again, which must not run the check a second time.
		/// </summary>
		bool _BindingFixInProgress;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			
			if (NeedsVersionWorkaround)
			{
				if(IsCheckedProperty == e.Property && !_BindingFixInProgress)
				{
					//Must rebind manually on .NET3 after the binding is broken
					try
					{
						_BindingFixInProgress = true;
						var newBinding = GetBindingExpression(IsCheckedProperty);
						// Only when the earlier snapshot was bound and the binding is now gone
						// does this push the new value through the helper and rebind with the
						// snapshot's ParentBinding; in every other case the current expression,
						// possibly null, becomes the new snapshot.
						if (_IsCheckedBinding?.WasBound == true && newBinding == null)
						{
							_IsCheckedBinding.SetValue(e.NewValue);
							SetBinding(IsCheckedProperty, _IsCheckedBinding.binding.ParentBinding);
						}
						else
							_IsCheckedBinding = new DependencyValueHelper(newBinding, null);
					}
					finally
					{
						_BindingFixInProgress = false;
					}
				}
			}

			// Runs on every runtime, independent of the workaround above.
			if (IsRecommendedProperty.IsEqualTo(e.Property))
				Suffix = IsRecommended ? " (recommended)" : null;
		}
	}
}
