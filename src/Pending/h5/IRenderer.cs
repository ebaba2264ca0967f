// Pending (H5): minimal IRenderer from the contract file Interop.cs (owner H3).
public interface IRenderer
{
    TerminalScreen.LineInfo GetRun(int line);
    void Draw(int line, int start, int length, TerminalScreen.ILinkAction action);
}
