// Pending (H3 owns the contract files): copies of the declarations in
// src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs that the controls and the tree model use.
// Delete this file when Interop.cs is in the build.


public interface IHandler : IHasState
{
    void Process(TreeChange change);
}

public interface ILabelledItem
{
    string Label { get; }
    bool IsSelected { get; }
    bool IsReadOnly { get; }
}

public enum AccessKind : int
{
    None = 0,
    Read = 1,
    Write = 2,
    WriteIfUnbound = 4,
    UseDataContext = 8,
}

public enum LayerFlags : int
{
    None = 0,
    Alpha = 1,
    Beta = 2,
    Gamma = 4,
}
