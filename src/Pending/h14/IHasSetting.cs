// Pending (H2 holds it in src/Core/Trees/TreeNodeContracts.cs.pending, waiting for the contract files):
// the owner of a NodeTree, receiving the selected node. Delete this file when that file is renamed to .cs.
public interface IHasSetting
{
    TreeNode Setting { get; set; }
}
