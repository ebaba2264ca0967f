/*
 * Represents one completion suggestion as an immutable set of text, suggestion kind and hint,
 * fixed by the constructor. ToString returns just the text, leaving the kind and hint out of the
 * default string form.
 */
using GardaTec.Terminal;
using GardaTec.Tools;
using ZalmeZa.Commands;
using GardaTec.Resources;
using ZalmeZa.Documents;
using ZalmeZa.Terminal;
using ZalmeZa.Tools;

public class CompletionItem
{
    private readonly string _Text;
    private readonly SmartTerminalSuggestionKind _Kind;
    private readonly string _Hint;
    public string Text => _Text;
    public SmartTerminalSuggestionKind Kind => _Kind;
    public string Hint => _Hint;
    public CompletionItem(string text, SmartTerminalSuggestionKind kind, string hint)
    {
        _Text = text;
        _Kind = kind;
        _Hint = hint;
    }
    public override string ToString()
    {
        return Text;
    }
}
