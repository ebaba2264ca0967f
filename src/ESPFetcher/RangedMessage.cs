/// <summary>
/// Couples a build message with a text range; ParserPipeline raises one each time a match finishes.
/// </summary>
public struct RangedMessage
{
    public readonly BuildMessage Message;
    public readonly TextRange Range;
    public RangedMessage(BuildMessage message, TextRange range)
    {
        Message = message;
        this.Range = range;
    }
}
