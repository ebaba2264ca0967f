/*
 * Event data that carries an exception and a flag marking it fatal.
 */
using System;

public class ErrorEventArgs : EventArgs
{
    public Exception Error;
    public bool IsFatal;

    public ErrorEventArgs(Exception error, bool isFatal)
    {
        Error = error;
        IsFatal = isFatal;
    }
}
