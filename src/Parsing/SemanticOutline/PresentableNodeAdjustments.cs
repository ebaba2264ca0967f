/*
 * Event arguments that carry an array of presentable outline nodes to their handlers.
 */
using System;
using ZalmeZa.Parsing.SemanticOutline;

public class NodeListEventArgs : EventArgs
{
    public readonly PresentableSemanticOutlineNode[] Nodes;

    public NodeListEventArgs(PresentableSemanticOutlineNode[] nodes)
    {
        Nodes = nodes;
    }
}
