/*
 * Marks outline nodes on an OutlineBuilder with priorities for each scope, then asks the builder
 * for the merge result. Brief mode marks the node High and its children without Bookmarks Normal.
 * Other modes mark the node Critical. Every ancestor is marked High, and Full mode can also mark
 * sibling nodes on the way up.
 */
using ZalmeZa.Parsing.SemanticOutline;
using System;

static class ScopedTreeBuilder
{
	static void ProcessBriefSiblings(OutlineBuilder gen, OutlineNode element, ReferencedNodeQuotingMode mode)
	{
		switch (mode)
		{
		case ReferencedNodeQuotingMode.Brief _:
			gen.RecordKind(element, Priority2.High);
			foreach(var child in element.Children.Nodes)
				if((child.Flags & EditorFeatures.Bookmarks) == 0)
					gen.RecordKind(child, Priority2.Normal);
			break;
		default:
			gen.RecordKind(element, Priority2.Critical);
			break;
		}

		int indexAfterLast = 0;
		var scan = element;
		for(var parent = element.Parent; parent != null; parent = parent.Parent)
		{
			if(mode is ReferencedNodeQuotingMode.Full fullMode && fullMode.Parameters.IncludeCondensedSiblings)
			{
				// Decrementing here cancels the increment at the end of the loop, so
				// indexAfterLast stays zero. A Minimap parent is passed through without marking
				// its children, and sibling marking continues one level higher.
				if (indexAfterLast == 0 && (parent.Flags & EditorFeatures.Minimap) != 0)
				{
					scan = parent;
					indexAfterLast--;
				}
				else if (indexAfterLast==0)
				{
					foreach (var brief in parent.Children.Nodes)
						if ((brief.Flags & EditorFeatures.Bookmarks) == 0 && brief != scan)
							gen.RecordKind(brief, Priority2.Normal);
					// A Navigation parent also keeps the walk marking siblings at the next level;
					// any other parent ends sibling marking for all higher ancestors.
					if ((parent.Flags & EditorFeatures.Navigation) != 0)
					{
						indexAfterLast--;
						scan = parent;
					}
				}
			}
			gen.RecordKind(parent, Priority2.High);
			indexAfterLast++;
		}
		
		if(mode is ReferencedNodeQuotingMode.Full full && full.Parameters.IncludeImportStatements)
			gen.EnableBriefOnly();
	}

	public static ResourceInfo BuildScopedTree(MergeRequest request, int commentLength, CodeMergingStrategy strategy, params PersistentScope[] scopes)
	{
		var gen= new OutlineBuilder(request.Outline, strategy);
		foreach (var scope in scopes)
		{
			QualifiedTypeName name = scope.Node;
			// Scopes without segments, such as those from a DocumentScopeSource with no node, are
			// skipped, as are nodes the outline cannot find.
			if(name.HasSegments)
			{
				var root = request.Outline.FindNode(scope.Node);
				if (root != null)
					ProcessBriefSiblings(gen, root, scope.Mode);
			}
		}

		return gen.CreateMergeResult(request.Outline, request, commentLength);
	}
}
