/*
 * Pairs a node with an optional command target, which defaults to null.
 */
using Dravidor.ObjectSystem;

public struct CommandContext
{
	public readonly INode2 Node;
	public readonly ISystematicCommandTarget Target;

	public CommandContext(INode2 node, ISystematicCommandTarget target = null)
	{
		Node = node;
		Target = target;
	}
}
