// Pending (H3 owns the contract files): copies of the declarations in
// src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs that the build-message and BSP files use.
// The build leaves this file out while Interop.cs is compiled (target H8PendingContracts in Dravidor.csproj);
// delete it when Interop.cs is in the build.
public interface IRegexMatch
{
    bool Success { get; }
    MeldeTia.BasicRegexGroup[] Groups { get; }
}

public enum Priority : int
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}


public enum RetryCount : int
{
    None = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
}

public enum Verbosity : int
{
    None = 0,
    Low = 1,
    High = 2,
}
