/*
 * Chooses a DataTemplate for each list item by the item's runtime type, returning the template
 * held in the property that matches that type. Custom items instead take the CustomItemTemplate of
 * the nearest enclosing ExpandableListEditor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public class ListItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate String { get; set; }
        public DataTemplate KeyValue { get; set; }
        public DataTemplate File { get; set; }
        public DataTemplate Folder { get; set; }
        public DataTemplate FolderWithRelFlag { get; set; }
        public DataTemplate StringWithFlag { get; set; }
        public DataTemplate StringWithOptionalMinus { get; set; }

        /// <summary>
        /// Checks run in order and the first match wins, so an item matching several types gets the
        /// earlier template. A template property left unset yields null for its items.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ExpandableListEditor.ListContext.Item.PlainString)
                return String;
            if (item is ExpandableListEditor.ListContext.Item.KeyValue)
                return KeyValue;
            if (item is ExpandableListEditor.ListContext.Item.File)
                return File;
            if (item is ExpandableListEditor.ListContext.Item.Folder)
                return Folder;
            if (item is ExpandableListEditor.ListContext.Item.FolderWithRelFlag)
                return FolderWithRelFlag;
            if (item is ExpandableListEditor.ListContext.Item.StringWithFlag)
                return StringWithFlag;
            if (item is ExpandableListEditor.ListContext.Item.CustomItemBase)
            {
                // Walks up the visual tree from the item's container. With no ExpandableListEditor
                // ancestor the result is null, and the base selector is not consulted.
                for (DependencyObject ctl = container; ctl != null; ctl = VisualTreeHelper.GetParent(ctl))
                {
                    ExpandableListEditor ed = ctl as ExpandableListEditor;
                    if (ed != null)
                        return ed.CustomItemTemplate;
                }
                return null;
            }
            if (item is ExpandableListEditor.ListContext.Item.StringWithOptionalMinus)
                return StringWithOptionalMinus;

            // Unlisted types fall through to DataTemplateSelector's default choice.
            return base.SelectTemplate(item, container);
        }
    }
}
