// Pending (H3 owns ClipboardFormats, named in ESPFetcher.2.cs but declared nowhere): ParserPipeline's matcher result.
/// <summary>What a message matcher did with a line: Text = the line belongs to the message, Html = the message is complete.</summary>
[System.Flags]
public enum ClipboardFormats
{
    None = 0,
    Text = 1,
    Html = 2,
}
