/*
 * Defines an exception type that carries no message or other data.
 */
using System;

public class BuildException2 : System.Exception
{
    public BuildException2()
    {
    }
}
