using Dravidor.ObjectSystem;

/// <summary>An object bound to a node of the document/object system (tool windows, editors, sessions).</summary>
public interface DocumentHost
{
    IDocumentRegistry SystematicNode { get; }
}

/// <summary>A command call prepared by a node's command router: the node, the target that implements the command and the dispatch mode.</summary>
public class CommandInvocation
{
    public readonly INode2 Node;
    public readonly ISystematicCommandTarget Target;
    public readonly DispatchMode Mode;

    public CommandInvocation(INode2 node, ISystematicCommandTarget target, DispatchMode mode)
    {
        Node = node;
        Target = target;
        Mode = mode;
    }
}

/// <summary>The document types a node's router knows (<see cref="ICommandRouter.DocumentTypes"/>): the router that handles a file.</summary>
public interface IDocumentTypeRegistry
{
    ICommandRouter FindForPath(string path);
}
