/*
 * Code-behind for an icon-and-text label control. InitializeComponent loads its XAML content. The
 * class declares six dependency properties: image, image size and margin, text, label template and
 * label column width. Each wrapper only reads or writes its registered value, and no change logic
 * runs here.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public partial class IconLabel : UserControl
	{
		/// <summary>
		/// The label column width defaults to GridLength.Auto.
		/// </summary>
		public static readonly TypedDependencyProperty<GridLength> LabelColumnWidthProperty = PropertyRegistrar<GridLength>.Register2<IconLabel>(nameof(LabelColumnWidth), GridLength.Auto, RenderOptions2.None2);
		/// <summary>
		/// Thickness takes left, top, right, bottom, so the default margin is 5 units on the right
		/// side only.
		/// </summary>
		public static readonly TypedDependencyProperty<Thickness> ImageMarginProperty = PropertyRegistrar<Thickness>.Register2<IconLabel>(nameof(ImageMargin), new Thickness(0,0,5,0), RenderOptions2.None2);
		/// <summary>
		/// The image size defaults to 16.
		/// </summary>
		public static readonly TypedDependencyProperty<double> ImageSizeProperty = PropertyRegistrar<double>.Register2<IconLabel>(nameof(ImageSize), 16, RenderOptions2.None2);
		/// <summary>
		/// Image, Text and LabelTemplate all default to null.
		/// </summary>
		public static readonly TypedDependencyProperty<ImageSource> ImageProperty = PropertyRegistrar<ImageSource>.Register2<IconLabel>(nameof(Image), null, RenderOptions2.None2);
		public static readonly TypedDependencyProperty<string> TextProperty = PropertyRegistrar<string>.Register2<IconLabel>(nameof(Text), null, RenderOptions2.None2);
		public static readonly TypedDependencyProperty<DataTemplate> LabelTemplateProperty = PropertyRegistrar<DataTemplate>.Register2<IconLabel>(nameof(LabelTemplate), null, RenderOptions2.None2);

		public IconLabel()
		{
			// This loads the XAML-defined content and must run before that content is used.
			this.InitializeComponent();
		}

		public GridLength LabelColumnWidth
		{
			get { return LabelColumnWidthProperty.Get(this); }
			set { LabelColumnWidthProperty.Set(this, value); }
		}

		public Thickness ImageMargin
		{
			get { return ImageMarginProperty.Get(this); }
			set { ImageMarginProperty.Set(this, value); }
		}

		public double ImageSize
		{
			get { return ImageSizeProperty.Get(this); }
			set { ImageSizeProperty.Set(this, value); }
		}

		public ImageSource Image
		{
			get { return ImageProperty.Get(this); }
			set { ImageProperty.Set(this, value); }
		}

		public string Text
		{
			get { return TextProperty.Get(this); }
			set { TextProperty.Set(this, value); }
		}

		public DataTemplate LabelTemplate
		{
			get { return LabelTemplateProperty.Get(this); }
			set { LabelTemplateProperty.Set(this, value); }
		}
	}
}
