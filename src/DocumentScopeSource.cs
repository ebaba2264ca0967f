/*
 * Pairs a document path with an optional outline node and turns them into a PersistentScope,
 * copying the mutable Origin onto each scope it creates.
 */
using ZalmeZa;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;

public class DocumentScopeSource
{
	public readonly DocumentPath Document;
	public readonly OutlineNode SourceNode;
	public PersistentScopeOrigin Origin;

	public DocumentScopeSource(DocumentPath path, OutlineNode element)
	{
		Document = path;
		SourceNode = element;
	}

	/// <summary>
	/// Falls back to the file name when no outline node was given.
	/// </summary>
	public string DisplayName => SourceNode?.Identity.Text ?? Document.FileName;

	/// <summary>
	/// With no node, the scope gets a default QualifiedTypeName.
	/// </summary>
	public PersistentScope CreateScope(ReferencedNodeQuotingMode semanticQuotingMode, int instanceCount) => new PersistentScope(Document, instanceCount, SourceNode?.GetPath() ?? default(QualifiedTypeName), semanticQuotingMode) { Origin = Origin };
}
