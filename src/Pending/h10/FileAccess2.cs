// Pending (src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs): the copy the DWARF files need. Drop this file when src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs is in the build.
[System.Flags]
public enum FileAccess2 : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Admin = 16,
    Hidden = 32,
    Shared = 64,
    Archive = 128,
    Temporary = 256,
    Compressed = 512,
    Nested = 1024,
}
