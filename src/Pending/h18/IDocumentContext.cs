// Pending (H5 owns IDocumentContext, OWNERS.md): the copy ArrowButtonControl needs: what an editor attachment's arrow
// button belongs to (when it is also an EditorBase, a click opens its quick actions). Delete when H5's is in.
public interface IDocumentContext
{
}
