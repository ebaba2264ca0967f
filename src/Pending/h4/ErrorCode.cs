// Pending (H3, contract file src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs), as declared there.
public enum ErrorCode : int
{
    None = 0,
    One = 1,
    Two = 2,
    Ten = 10,
    Decade = 10,
    Twelve = 12,
    Thirteen = 13,
    Fifteen = 15,
}
