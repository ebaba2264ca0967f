// Pending (H11): copy of the declaration in Core/Core/Shared/SharedInterfaces.cs (out of the build); delete when it is in.
public interface IDescriptor
{
    string Name { get; }
    string Caption { get; }
    CompletionKind Kind { get; }
    RenderFlags Owner { get; }
    IFileLocation Resolve(DocumentationRequest request);
    int Count { get; }
    uint Weight { get; }
}
