// NOT COMPILED YET (by H2): these name IDocumentRegistry and INode2 (Interop.cs, H3's contract file).
// Rename to .cs when it is in the build. ICommandRouter (H3) needs
// "CommandInvocation CreateInvocation(INode2 node, Dravidor.ObjectSystem.ISystematicCommandTarget target, DispatchMode mode)"
// for CommandExtensions.CreateInvocation.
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
