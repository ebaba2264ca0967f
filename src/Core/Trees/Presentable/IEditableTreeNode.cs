/*
 * Tree node contract covering renaming, deleting and attaching another node. It also exposes an
 * icon, a badge, highlight text and a nullable visible check state.
 */
using MeldeTia.Text;

namespace MeldeTia.Trees.Presentable
{
    public interface IEditableTreeNode : INamedNode, IExpandable
    {
        string RenameLabel { get; set; }
        bool IsRenaming { get; }
        bool IsUnsaved { get; }
        object Icon { get; }
        LayerFlags Badge { get; }
        ColoredTextBlockCollection HighlightBlocks { get; }
        bool? VisibleCheckState { get; set; }
        void Delete();
        void Attach(IEditableTreeNode node);
        void HandleRenameAction(SearchScope scope);
    }
}
