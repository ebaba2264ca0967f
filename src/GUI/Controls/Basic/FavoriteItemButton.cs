/*
 * Declares three small controls: a Button whose Image property replaces its content with a 16 by
 * 16 image, a ToggleButton that carries an icon as a typed dependency property, and an empty Label
 * subclass.
 */
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class HyperlinkButton : Button
	{
		public HyperlinkButton()
		{

		}

		// An icon shown as the button's content (a toolbar button without text).
		public ImageSource Image
		{
			get { return (ImageSource)GetValue(ImageProperty); }
			set { SetValue(ImageProperty, value); }
		}
		/// <summary>
		/// The change callback builds a new Image element on each change, so setting Image
		/// overwrites whatever Content the button had; a null value still yields an empty 16 by 16
		/// image.
		/// </summary>
		public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(nameof(Image), typeof(ImageSource), typeof(HyperlinkButton),
			new PropertyMetadata(null, (d, e) => ((HyperlinkButton)d).Content = new System.Windows.Controls.Image { Source = (ImageSource)e.NewValue, Width = 16, Height = 16 }));
	}

	public class FavoriteItemButton : ToggleButton
	{
		public ImageSource Icon
		{
			get { return IconProperty.GetValue(this); }
			set { IconProperty.SetValue(this, value); }
		}
		public static readonly TypedDependencyProperty<ImageSource> IconProperty = PropertyRegistrar<ImageSource>.Register2<FavoriteItemButton>("Icon", null, RenderOptions2.None);

	}

	public class HeaderLabel : Label
	{
	}
}
