/*
 * Keeps one terminal line tied to the batch command that produced it, with its text, its offset in
 * the page cache and an optional summary range. The color is fixed at construction from the
 * command's exit code. Segments are fetched on demand from the shared cache by offset and summary
 * line index.
 */
using GardaTec.Terminal;

public class TerminalLine : ILineTag, IResultSource
{
    readonly PageCache _Cache;
    public readonly int? ExitCode;
    public readonly string LineText;
    readonly BatchCommand _Command;
    public int SummaryStart;
    public int SummaryLength;
    public readonly IEditorHost2 ColorKind;
    public readonly int Offset;
    public BatchCommand Result => _Command;
    public readonly ItemList2 Marks = new ItemList2();
    public int SummaryLineIndex = -1;

    public TerminalLine(PageCache cache, BatchCommand command, CommandEvent.CompletedEvent completedEvent, string text, int offset)
    {
        _Cache = cache;
        ExitCode = completedEvent?.ExitCode;
        LineText = text;
        Offset = offset;
        _Command = command;
        // Only an exit code of exactly zero gives SuccessfulCommand; a null completed event leaves
        // ExitCode null, which also selects FailedCommand.
        ColorKind = PresenterFactory.Wrap<SpecialTerminalColor>(ExitCode == 0 ? SpecialTerminalColor.SuccessfulCommand : SpecialTerminalColor.FailedCommand);
    }

    public IHelpTopic Status { get; set; }
    public IQuickActionHost Renderer { get; set; }

    /// <summary>
    /// With SummaryLineIndex still at its default of -1, the cache is asked with that value as it
    /// stands.
    /// </summary>
    public LineBlocks Evaluate() => _Cache.GetSegments(Offset, SummaryLineIndex);
}
