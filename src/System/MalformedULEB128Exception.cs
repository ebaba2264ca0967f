/*
 * Signals an LEB128 value that is too long or runs past its data.
 */
using System;

public class Leb128TooLongException : Exception
{
	public Leb128TooLongException() : base("LEB128 number is too long")
	{

	}
}
