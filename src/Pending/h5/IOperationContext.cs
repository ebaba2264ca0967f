// Pending (H2 owns IOperationContext): a bare contract; SettingsDocument.cs and Errors.cs (on the path to DispatchContext) implement it.
public interface IOperationContext
{
}
