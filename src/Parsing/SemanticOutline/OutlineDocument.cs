using System.Collections.Generic;
using ZalmeZa.Documents;

// The outline of a document: the code model's syntax items wrapped in OutlineNodes.
public class OutlineDocument
{
	public readonly NodeCollection root = new NodeCollection();
	public readonly ISyntaxTree Tree;
	public readonly int Version;

	OutlineDocument(ISyntaxTree tree)
	{
		Tree = tree;
		// Version is the tree's Index when the tree is IIndexed, otherwise 0, including for a null
		// tree.
		Version = (tree as IIndexed)?.Index ?? 0;
		// A null tree or a null Nodes array leaves the root empty.
		AddNodes(root, null, tree?.Nodes);
	}

	void AddNodes(NodeCollection collection, OutlineNode parent, ISyntaxItem[] items)
	{
		if (items == null)
			return;
		foreach (var item in items)
		{
			// The index is taken before the Add, so it is the node's 0-based position among its
			// siblings.
			var node = new OutlineNode(parent, item, this, collection.Nodes.Count);
			collection.Nodes.Add(node);
			AddNodes(node.Children, node, item.Children);
		}
	}

	public static OutlineDocument Create(ISyntaxTree tree)
	{
		return new OutlineDocument(tree);
	}

	public IEnumerable<OutlineNode> AllNodes => Walk(root);

	/// <summary>
	/// Lazy pre-order walk, with each parent before its children. Every enumeration walks the whole
	/// tree again.
	/// </summary>
	static IEnumerable<OutlineNode> Walk(NodeCollection nodes)
	{
		foreach (var node in nodes.Nodes)
		{
			yield return node;
			foreach (var child in Walk(node.Children))
				yield return child;
		}
	}

	// The first node (depth first) whose path is the given qualified name.
	public OutlineNode FindNode(QualifiedTypeName name)
	{
		// Linear scan over all nodes on every call.
		foreach (var node in AllNodes)
			if (QualifiedTypeName.AreEqual(node.GetPath(), name))
				return node;
		return null;
	}

	public static DocumentScopeSource FindLocation(OutlineNode node, DocumentPath path)
	{
		return new DocumentScopeSource(path, node);
	}
}
