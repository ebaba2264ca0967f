// Pending (H5): minimal ITextBuffer from the contract file ESPFetcher.2.cs (owner H3), members TerminalScreen uses.
public interface ITextBuffer {
    int LineCount { get; }
    void ReplaceLineSubstring(ZalmeZa.Editor.Coordinates.SourceCoordinates position, int length, string text);
    void RemoveLines(int firstLine, int count);
    void InsertText(ZalmeZa.Editor.Coordinates.SourceCoordinates position, string text);
    void ResetContent();
    string GetLine(int line);
    void AppendLine(string text);
    void Activate();
}
