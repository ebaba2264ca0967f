/*
 * Keeps suggested filter strings that can be added or removed. Each addition carries a reason, a
 * time threshold or a Return press.
 */
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    public interface IFilterSuggestionManager
    {
        int AutoAddTimeout { get; }
        string[] SuggestedFilters { get; }
        void AddSuggestion(string suggestion, SuggestionAddReason reason);
        void RemoveSuggestion(string suggestion);
    }

    public enum SuggestionAddReason
    {
        TimeThreshold,
        ReturnPressed
    }
}
