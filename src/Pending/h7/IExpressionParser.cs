// Pending (H7): minimal copy of the contract-file type (Interop.cs); the lead merges it.
public interface IExpressionParser
{
    IShellProcess Parse(BatchCommand command, ViewFlags flags = ViewFlags.None);
}
