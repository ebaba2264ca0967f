// Pending (H3 owns the contract files): copies of the declarations in src/ESPFetcher.2.cs that the build-message,
// Eclipse and BSP files use. The build leaves this file out while ESPFetcher.2.cs is compiled (target
// H8PendingContracts in Dravidor.csproj); delete it when ESPFetcher.2.cs is in the build.
public interface IExpressionParser2 {
    ClipboardFormats Parse(string text, ref RelatedLocations locations, IPathResolver3 resolver, ref string error, out LexicalToken token, out int position);
    BuildMessage Compile(bool optimize);
}

public interface IStringParser {
    int Length { get; }
    ICommandParser Parse(string text, ref TextHolder holder);
}

public struct TextHolder {
    public string Text;
}

public enum VisibilityState : int {
    Collapsed = 0,
    Expanded = 1,
}

public interface IScopeHandle {
    System.IDisposable Enter();
}

public interface IFilter {
    bool Accepts(string text);
}



