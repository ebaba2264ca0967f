// Copy from Interop.cs (out of the build until H3 brings it in).
public interface IPanelState
{
    TextRange2 Left { get; }
    TextRange2 Right { get; }
    IPresenterHost Controller { get; set; }
    Justification Size { get; set; }
    TextEdit2 Capture();
}
