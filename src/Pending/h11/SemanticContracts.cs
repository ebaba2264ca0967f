// Pending (H11): copies of the nested declarations of SemanticContracts in the contract file
// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs (owner H3); delete when it is in the build.
public static partial class SemanticContracts
{
    public interface IDefinitionResult : IConverter<SemanticContracts.IDefinition>
    {
        bool IsAvailable { get; }
    }

    public interface DefinitionRequest : IEditorPair
    {
        ReportKind Kind { get; }
    }
}
