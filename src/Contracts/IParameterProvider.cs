using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;

// SnippetMerger asks it for the editing parameters of a file.
public partial interface IParameterProvider
{
    EditingParameters GetEditingParameters(DocumentPath path);
}
