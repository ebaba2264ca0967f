/*
 * Filter contract: editable filter text, an Enter-key hook and a suggestion manager, with property
 * changes raised through INotifyPropertyChanged.
 */
using System.ComponentModel;
using Dravidor.ObjectSystem;
using Dravidor.GUI.WPF.Controls;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    public interface IFilterController : INotifyPropertyChanged
    {
        string TextFilter { get; set; }
        void OnEnterPressed();
        IFilterSuggestionManager Suggestions { get; }
    }
}
