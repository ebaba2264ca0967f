using Dravidor.ObjectSystem;

/// <summary>
/// The message sender a node's component host hands out for a command context (<see cref="IComponentHost.GetSender"/>):
/// it carries the node and the command target that <see cref="TypedCommandBase{T}"/> commands act on. Each host sends the messages its own way.
/// </summary>
public abstract class CommandMessageSender : ICommandTargetSender
{
	public readonly CommandContext Context;

	protected CommandMessageSender(CommandContext context)
	{
		Context = context;
	}

	public ISystematicCommandTarget Target => Context.Target;

	public abstract void Send(INode2 target, string message, object[] args);
}
