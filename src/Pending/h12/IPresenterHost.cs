// Copy from Interop.cs (out of the build until H3 brings it in); only what the diff blocks need.
public interface IPresenterHost
{
    IPanelState State { get; }
    void Refresh();
}
