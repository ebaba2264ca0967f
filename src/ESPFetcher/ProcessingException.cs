/*
 * An exception type that carries only a message, passed to the base Exception.
 */
using System;

public class ProcessingException : Exception
{
    public ProcessingException(string message) : base(message)
    {
    }
}
