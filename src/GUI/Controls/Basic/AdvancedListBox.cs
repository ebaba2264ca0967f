/*
 * Extends ListBox with typed dependency properties that carry layout and colour settings for its
 * items: orientation, item margin, padding and border thickness, and separate brushes for hovered
 * and selected items. The class has no logic of its own; each property only stores and reads its
 * value through the registered typed property, so any visible effect depends on styles or
 * templates that read these values. Every property here registers with RenderOptions2.None.
 */
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Effects;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class AdvancedListBox : ListBox
	{
		public AdvancedListBox()
		{
		}

		/// <summary>
		/// Defaults to Vertical. Like every property in this class, the getter and setter go
		/// through the typed property object instead of calling GetValue and SetValue with a cast.
		/// </summary>
		public static readonly TypedDependencyProperty<AdvancedListBoxOrientation> OrientationProperty = PropertyRegistrar<AdvancedListBoxOrientation>.Register2<AdvancedListBox>("Orientation", AdvancedListBoxOrientation.Vertical, RenderOptions2.None);
		public AdvancedListBoxOrientation Orientation
		{
			get { return OrientationProperty.GetValue(this); }
			set { OrientationProperty.SetValue(this, value); }
		}

		/// <summary>
		/// new Thickness() gives zero on all four sides, which is the same value the padding and
		/// border defaults below build with new Thickness(0).
		/// </summary>
		public static readonly TypedDependencyProperty<Thickness> ItemMarginProperty = PropertyRegistrar<Thickness>.Register2<AdvancedListBox>("ItemMargin", new Thickness(), RenderOptions2.None);
		public Thickness ItemMargin
		{
			get { return ItemMarginProperty.GetValue(this); }
			set { ItemMarginProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<Thickness> ItemPaddingProperty = PropertyRegistrar<Thickness>.Register2<AdvancedListBox>("ItemPadding", new Thickness(0), RenderOptions2.None);
		public Thickness ItemPadding
		{
			get { return ItemPaddingProperty.GetValue(this); }
			set { ItemPaddingProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Border thickness is a single value for items; the border brushes for hovered and
		/// selected items are separate properties further down.
		/// </summary>
		public static readonly TypedDependencyProperty<Thickness> ItemBorderThicknessProperty = PropertyRegistrar<Thickness>.Register2<AdvancedListBox>("ItemBorderThickness", new Thickness(0), RenderOptions2.None);
		public Thickness ItemBorderThickness
		{
			get { return ItemBorderThicknessProperty.GetValue(this); }
			set { ItemBorderThicknessProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Gets or sets the background fill that is applied to the item being hovered over as a Brush.
		/// </summary>
		public static readonly TypedDependencyProperty<Brush> HoveredItemBackgroundProperty = PropertyRegistrar<Brush>.Register2<AdvancedListBox>("HoveredItemBackground",
			null, RenderOptions2.None);
		public Brush HoveredItemBackground
		{
			get { return HoveredItemBackgroundProperty.GetValue(this); }
			set { HoveredItemBackgroundProperty.SetValue(this, value); }
		}

		/// <summary>
		/// The hover and selection brushes all default to null, so none of them holds a brush until
		/// a style, binding or caller assigns one.
		/// </summary>
		public static readonly TypedDependencyProperty<Brush> HoveredItemForegroundProperty = PropertyRegistrar<Brush>.Register2<AdvancedListBox>("HoveredItemForeground",
			null, RenderOptions2.None);
		public Brush HoveredItemForeground
		{
			get { return HoveredItemForegroundProperty.GetValue(this); }
			set { HoveredItemForegroundProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<Brush> HoveredItemBorderProperty = PropertyRegistrar<Brush>.Register2<AdvancedListBox>("HoveredItemBorder",
			null, RenderOptions2.None);
		public Brush HoveredItemBorder
		{
			get { return HoveredItemBorderProperty.GetValue(this); }
			set { HoveredItemBorderProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<Brush> SelectedItemBackgroundProperty = PropertyRegistrar<Brush>.Register2<AdvancedListBox>("SelectedItemBackground",
			null, RenderOptions2.None);
		public Brush SelectedItemBackground
		{
			get { return SelectedItemBackgroundProperty.GetValue(this); }
			set { SelectedItemBackgroundProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<Brush> SelectedItemForegroundProperty = PropertyRegistrar<Brush>.Register2<AdvancedListBox>("SelectedItemForeground",
			null, RenderOptions2.None);
		public Brush SelectedItemForeground
		{
			get { return SelectedItemForegroundProperty.GetValue(this); }
			set { SelectedItemForegroundProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<Brush> SelectedItemBorderProperty = PropertyRegistrar<Brush>.Register2<AdvancedListBox>("SelectedItemBorder",
			null, RenderOptions2.None);
		public Brush SelectedItemBorder
		{
			get { return SelectedItemBorderProperty.GetValue(this); }
			set { SelectedItemBorderProperty.SetValue(this, value); }
		}

		/// <summary>
		/// HoverBorder is a separate property from HoveredItemBorder, with its own name and its own
		/// null default, and the two values are stored independently of each other.
		/// </summary>
		public static readonly TypedDependencyProperty<Brush> HoverBorderProperty = PropertyRegistrar<Brush>.Register2<AdvancedListBox>("HoverBorder",
			null, RenderOptions2.None);
		public Brush HoverBorder
		{
			get { return HoverBorderProperty.GetValue(this); }
			set { HoverBorderProperty.SetValue(this, value); }
		}
	}
}
