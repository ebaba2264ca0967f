// Pending (H9): minimal version of H2's ISemanticTreeModel (the tag type of a tree's SelectionChanged); the lead merges it.
public interface ISemanticTreeModel
{
}
