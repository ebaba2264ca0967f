/// <summary>Receives text lines (e.g. a log of the relocations patched by PatchFormats.RelocationWriter)</summary>
public interface ILineSink
{
    void WriteLine(string line);
}
