// Pending copy (H6) of the declaration in VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs (contract file, H3).
public interface IPathHolder
{
    VirtualFolder Root { get; }
    string Path { get; }
    void Assign(VirtualFolder root, string path);
}
