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
