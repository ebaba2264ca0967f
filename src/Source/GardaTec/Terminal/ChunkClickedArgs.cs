/*
 * Event data carrying the path prefix of the directory chunk a user clicked.
 */
using System;

public class ChunkClickedArgs : EventArgs
{
    private readonly string _Target;
    public string Target => _Target;

    public ChunkClickedArgs(string target)
    {
        this._Target = target;
    }
}
