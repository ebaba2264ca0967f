/*
 * Exposes a filter collection and an icon template as bindable properties for a drop-down whose
 * XAML presents the filters. The control adds no logic beyond these two properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.Controls.Specialized
{
	/// <summary>
	/// Interaction logic for CategoryFilterDropdown.xaml
	/// </summary>
	public partial class CategoryFilterDropdown : System.Windows.Controls.UserControl
	{
		public CategoryFilterDropdown()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Null until set, so the drop-down has no filters to show until a collection is bound.
		/// </summary>
		public static readonly DependencyProperty FiltersProperty = DependencyProperty.Register("Filters", typeof(ICategoryBasedFilterCollection), typeof(CategoryFilterDropdown), new PropertyMetadata(null));

		public ICategoryBasedFilterCollection Filters
		{
			get => (ICategoryBasedFilterCollection)GetValue(FiltersProperty);
			set => SetValue(FiltersProperty, value);
		}

		public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register("IconTemplate", typeof(DataTemplate), typeof(CategoryFilterDropdown), new PropertyMetadata(null));

		public DataTemplate IconTemplate
		{
			get => (DataTemplate)GetValue(IconTemplateProperty);
			set => SetValue(IconTemplateProperty, value);
		}
	}
}
