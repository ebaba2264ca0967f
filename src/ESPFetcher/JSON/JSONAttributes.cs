/*
 * Attribute carrying a JSON property name and an Optional flag, both fixed at construction.
 */
using System;

public class JsonNameAttribute : Attribute
{
	public readonly string Name;

	public readonly bool Optional;

	/// <param name="name">JSON property name.</param>
	public JsonNameAttribute(string name, bool optional = false)
	{
		Name = name;
		Optional = optional;
	}
}
