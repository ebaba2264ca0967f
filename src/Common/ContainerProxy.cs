/*
 * RegistryEntry holds a resolver root and key, name and value strings, all fixed in the
 * constructor. BuildException adds a Detail string to the message.
 */
using System;

public class RegistryEntry
{
    readonly IPartResolver m_Root;
    public readonly string Key;
    public readonly string Name;
    public readonly string Value;
    public IPartResolver Root
    {
        get
        {
            return m_Root;
        }
    }
    /// <summary>
    /// The base version ignores the key and returns null; only derived classes supply a real read.
    /// </summary>
    public virtual string ReadValue(Microsoft.Win32.RegistryKey key)
    {
        return null;
    }

    public RegistryEntry(IPartResolver root, string name, string key, string value)
    {
        Name = name;
        m_Root = root;
        Key = key;
        Value = value;
    }
}

public class BuildException : Exception
{
    public readonly string Detail;

    public BuildException(string message, string detail) : base(message)
    {
        Detail = detail;
    }
}
