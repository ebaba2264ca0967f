// Pending (H3 owns the contract files): copies of the declarations in src/ESPFetcher.2.cs that the controls
// (trees, buttons, lists, status) and the tree model they show (src/ESPFetcher.cs) use.
// Delete this file when ESPFetcher.2.cs is in the build.
public delegate void ResultHandler(TreeNode node);







public enum LogLevel3 : int {
    Off = 0,
    Fatal = 1,
    Error = 2,
    Warn = 3,
    Info = 4,
    Debug = 5,
    Trace = 6,
    All = 7,
}



public interface IDropDownHost {
    bool IsEditable { get; }
}

public interface IResizable2 {
    double MinWidth { get; }
    double Width { get; set; }
}

public enum Severity3 : int {
    Hidden = 0,
    Info = 1,
    Low = 2,
    Medium = 3,
    High = 4,
    Critical = 5,
    Fatal = 6,
    Pressed2 = 7,
    Released = 8,
}

public enum SearchScope : int {
    All = 0,
    Project = 1,
    Selection = 2,
}
