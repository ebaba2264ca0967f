// Who moved the outline's current node (CaretOutlineController.CurrentNodeChanged): the caret, or the outline view itself.
public interface CaretArgsBase
{
}

// Priority of a subscriber to CaretOutlineController.NodeChanges.
public enum EditMode
{
	Default,
}
