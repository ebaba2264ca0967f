/*
 * Terminal colour roles for command outcomes, highlights and search matches, plus the kinds of
 * terminal suggestion.
 */
namespace GardaTec.Terminal
{
    public enum SpecialTerminalColor
    {
        None,
        SuccessfulCommand,
        FailedCommand,
        HighlightedMessage,
        SearchMatch,
    }

    public enum SmartTerminalSuggestionKind
    { 
        Unknown,
        Command,
        File,
        Directory
    }
}
