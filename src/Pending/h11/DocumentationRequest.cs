// Pending (H11): copy of H2's declaration in Core/Shared/ContractDependentTypes.cs.pending (waits for the contract
// files); delete when that file is compiled.
/// <summary>Asks a completion item for its documentation.</summary>
public class DocumentationRequest
{
    public readonly RenderOptions4 Options;

    public DocumentationRequest(RenderOptions4 options)
    {
        Options = options;
    }
}
