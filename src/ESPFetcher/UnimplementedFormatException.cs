/*
 * Defines a distinct NotImplementedException subtype that callers can catch separately.
 */
using System;

public class UnimplementedFormatException : NotImplementedException
{
}
