// Pending (H15): IFormatter from the contract file Interop.cs (owner H3). The file system accessor (DefaultFSAccessor).
public interface IFormatter
{
    string Format(FileDialogRequest request);
    string Render(DialogOwner owner);
}
