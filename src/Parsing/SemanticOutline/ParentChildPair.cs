// A node together with one of its children (SnippetMerger matches nodes by the names of their children).
public struct ParentChildPair<TParent, TChild>
{
	public readonly TParent Parent;
	public readonly TChild Child;

	public ParentChildPair(TParent parent, TChild child)
	{
		Parent = parent;
		Child = child;
	}

	public override string ToString() => $"{Parent} / {Child}";
}
