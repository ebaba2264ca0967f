// Pending (H9): copy of the contract-file type (Interop.cs): one version of a tool; the lead merges it.
public interface ITextInfo
{
    string Name { get; }
    string Description { get; }
    IBufferInfo GetInfo();
}
