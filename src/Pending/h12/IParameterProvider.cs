using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;

// The member src/Contracts/WaitingMembers.cs holds under #if CONTRACT_MEMBERS, live now that EditingParameters
// is in the build (drop one of the two when the contract members are switched on).
public partial interface IParameterProvider
{
    EditingParameters GetEditingParameters(DocumentPath path);
}
