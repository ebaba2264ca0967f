/*
 * A tree node that pairs display text and optional child nodes with a delegate; Refresh runs that
 * delegate, and Value is a free slot any caller may overwrite.
 */
using System;

public class ActionCommand : INode
{
    private readonly string _text;
    private object _value;
    private readonly INode[] _children;
    private readonly Action _action;

    public string Text
    {
        get { return _text; }
    }

    public object Value
    {
        get { return _value; }
        set { _value = value; }
    }

    public INode[] Children
    {
        get { return _children; }
    }

    /// <summary>
    /// Children stays null when no array is given, so leaf commands report null rather than an
    /// empty array.
    /// </summary>
    public ActionCommand(string text, Action action, INode[] children = null)
    {
        _text = text;
        _children = children;
        _action = action;
    }

    public void Refresh()
    {
        _action();
    }
}
