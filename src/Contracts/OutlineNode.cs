// A node of a document outline (snippet merging, outline presenters).
public class OutlineNode
{
}
