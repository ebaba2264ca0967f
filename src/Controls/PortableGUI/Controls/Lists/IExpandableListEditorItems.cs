/*
 * Item contracts for an expandable list editor: key/value items and text items. The text items
 * have variants that add a relative-path request flag or a general flag. Each one also carries
 * IModeVisibility and INotifyPropertyChanged, so bound views see edits.
 */
using System.ComponentModel;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public interface IExpandableListEditorKeyValueItem : IModeVisibility, INotifyPropertyChanged
    {
        string Key { get; set; }
        string Value { get; set; }
    }

    public interface IExpandableListEditorTextItem : IModeVisibility, INotifyPropertyChanged
    {
        string Text { get; set; }
    }

    public interface IExpandableListEditorTextItemWithRelPathFlag : IExpandableListEditorTextItem, IModeVisibility, INotifyPropertyChanged
    {
        bool RequestRelativePaths { get; set; }
    }

    public interface IExpandableListEditorTextWithFlagItem : IExpandableListEditorTextItem, IModeVisibility, INotifyPropertyChanged
    {
        bool Flag { get; set; }
    }
}
