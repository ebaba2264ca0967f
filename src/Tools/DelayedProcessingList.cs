/*
 * Holds path parts with an OutlineDocument that is either passed in or created on the first
 * Resolve call from a syntax-tree factory and then cached.
 */
using System;

public class LazyOutlineSource
{
	readonly Func<ISyntaxTree> _LazyCreateSyntaxTree;
	OutlineDocument _Document;
	public readonly string[] PathParts;

	public OutlineDocument Resolve()
	{
		// With no factory, Create receives null; a null result is not cached, so later calls try
		// again.
		return _Document ?? (_Document = OutlineDocument.Create(_LazyCreateSyntaxTree?.Invoke()));
	}

	public LazyOutlineSource(OutlineDocument document, string[] pathParts)
	{
		_Document = document;
		PathParts = pathParts;
	}

	public LazyOutlineSource(string[] pathParts, Func<ISyntaxTree> lazyCreateSyntaxTree)
	{
		PathParts = pathParts;
		_LazyCreateSyntaxTree = lazyCreateSyntaxTree;
	}
}
