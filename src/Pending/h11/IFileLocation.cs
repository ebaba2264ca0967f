// Pending (H11): copy of the declaration in Core/Core/Shared/SharedInterfaces.cs (out of the build); delete when it is in.
public interface IFileLocation
{
    string Directory { get; }
    string FileName { get; }
    string Extension { get; }
    void Validate();
}
