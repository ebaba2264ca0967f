// Pending (src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs): the copy the DWARF files need. Drop this file when src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs is in the build.
[System.Flags]
public enum AccessFlags : int
{
    None = 0,
    Read = 1,
    Write = 2,
    ReadWrite = 3,
}
