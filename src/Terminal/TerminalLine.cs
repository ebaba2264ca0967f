using GardaTec.Terminal;

public class TerminalLine : ILineTag, IResultSource
{
    readonly PageCache _Cache;
    public readonly int? MatchIndex;
    public readonly string LineText;
    readonly BatchCommand _Command;
    public int Row;
    public int Column;
    public readonly IEditorHost2 ColorKind;
    public readonly int Offset;
    public BatchCommand Result => _Command;
    public readonly ItemList2 Marks = new ItemList2();
    public int HitIndex = -1;

    public TerminalLine(PageCache cache, BatchCommand command, CommandEvent.CompletedEvent completedEvent, string text, int offset)
    {
        _Cache = cache;
        MatchIndex = completedEvent?.ExitCode;
        LineText = text;
        Offset = offset;
        _Command = command;
        ColorKind = PresenterFactory.Wrap<SpecialTerminalColor>(MatchIndex == 0 ? SpecialTerminalColor.SuccessfulCommand : SpecialTerminalColor.FailedCommand);
    }

    public IHelpTopic Status { get; set; }
    public IQuickActionHost Renderer { get; set; }

    public LineBlocks Evaluate() => _Cache.GetSegments(Offset, HitIndex);
}
