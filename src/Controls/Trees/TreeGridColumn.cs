/*
 * Builds a two-column Grid template: the tree expander sits in an Auto-width column and the
 * caller's cell template in a star column. Both ContentPresenters bind to the row item itself.
 * TreeGridColumn uses it for its CellTemplate, and TreeListBox uses it for its ItemTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	[ContentProperty("Template")]
	public class TreeGridColumn : GridViewColumn
	{
		DataTemplate _CellTemplate;
		public static System.Windows.FrameworkElementFactory CreatePrimaryColumnGridTemplate(DataTemplate template)
		{
			var factory = new FrameworkElementFactory(typeof(Grid));

			var c0 = new FrameworkElementFactory(typeof(ColumnDefinition));
			var c1 = new FrameworkElementFactory(typeof(ColumnDefinition));
			c0.SetValue(ColumnDefinition.WidthProperty, new GridLength(1.0, GridUnitType.Auto));
			c1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1.0, GridUnitType.Star));
			factory.AppendChild(c0);
			factory.AppendChild(c1);

			var expander = new FrameworkElementFactory(typeof(ContentPresenter));
			expander.SetValue(ContentPresenter.ContentTemplateProperty, TreeItemView.CreateGridCellTemplate());
			// A Binding with no path passes the row's data item, the node, to both presenters.
			expander.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
			expander.SetValue(Grid.ColumnProperty, 0);
			factory.AppendChild(expander);

			var content = new FrameworkElementFactory(typeof(ContentPresenter));
			content.SetValue(ContentPresenter.ContentTemplateProperty, template);
			content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
			content.SetValue(Grid.ColumnProperty, 1);
			factory.AppendChild(content);

			return factory;
		}

		public DataTemplate Template
		{
			get { return _CellTemplate; }
			set
			{
				// The getter returns the unwrapped template. Each assignment builds a fresh
				// wrapped CellTemplate from it.
				_CellTemplate = value;
				CellTemplate = new DataTemplate() { VisualTree = CreatePrimaryColumnGridTemplate(value) };
			}
		}
	}
}
