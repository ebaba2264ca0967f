/*
 * An exception type that carries only a message, passed to the base Exception.
 */
using System;

public class ValidationException : Exception
{
    public ValidationException(string message) : base(message)
    {
    }
}
