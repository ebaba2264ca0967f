/*
 * A filter controller that also exposes the items passing its filter as an array.
 */
using System.ComponentModel;
using Dravidor.GUI.WPF.SmartTextEditors;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public interface IFilterableLinearCollection<T> : IFilterController, INotifyPropertyChanged
    {
        T[] FilteredItems { get; }
    }
}
