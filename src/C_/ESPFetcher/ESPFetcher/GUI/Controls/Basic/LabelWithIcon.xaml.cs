/*
 * Declares the bindable settings for a label that shows an image next to text: column width, image
 * margin and size, the image, the text and an optional label template, all read by the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	/// <summary>
	/// Interaction logic for LabelWithIcon.xaml
	/// </summary>
	public partial class LabelWithIcon : System.Windows.Controls.UserControl
	{
		public LabelWithIcon()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Auto sizes the label column to its content unless a fixed or star width is given.
		/// </summary>
		public static readonly DependencyProperty LabelColumnWidthProperty = DependencyProperty.Register(nameof(LabelColumnWidth), typeof(GridLength), typeof(LabelWithIcon), new PropertyMetadata(GridLength.Auto));
		public GridLength LabelColumnWidth
		{
			get => (GridLength)GetValue(LabelColumnWidthProperty);
			set => SetValue(LabelColumnWidthProperty, value);
		}

		/// <summary>
		/// By default, 5 units of space sit between the image and the text, on the right side only.
		/// </summary>
		public static readonly DependencyProperty ImageMarginProperty = DependencyProperty.Register(nameof(ImageMargin), typeof(Thickness), typeof(LabelWithIcon), new PropertyMetadata(new Thickness(0, 0, 5, 0)));
		public Thickness ImageMargin
		{
			get => (Thickness)GetValue(ImageMarginProperty);
			set => SetValue(ImageMarginProperty, value);
		}

		/// <summary>
		/// The default must be the double 16.0, not the int 16, because WPF rejects a default whose
		/// type differs from the registered property type.
		/// </summary>
		public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register(nameof(ImageSize), typeof(double), typeof(LabelWithIcon), new PropertyMetadata(16.0));

		public double ImageSize
		{
			get => (double)GetValue(ImageSizeProperty);
			set => SetValue(ImageSizeProperty, value);
		}


		public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(nameof(Image), typeof(ImageSource), typeof(LabelWithIcon), new PropertyMetadata(null));

		public ImageSource Image
		{
			get => (ImageSource)GetValue(ImageProperty);
			set => SetValue(ImageProperty, value);
		}

		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(LabelWithIcon), new PropertyMetadata(null));

		public string Text
		{
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		public static readonly DependencyProperty LabelTemplateProperty = DependencyProperty.Register(nameof(LabelTemplate), typeof(DataTemplate), typeof(LabelWithIcon), new PropertyMetadata(null));

		public DataTemplate LabelTemplate
		{
			get => (DataTemplate)GetValue(LabelTemplateProperty);
			set => SetValue(LabelTemplateProperty, value);
		}
	}
}
