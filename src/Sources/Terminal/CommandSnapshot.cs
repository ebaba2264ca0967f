/*
 * Groups a command's working directory, modified environment, scope provider and item options into
 * one mutable value; the constructor only assigns its four arguments to the public fields.
 */
using System;
using ZalmeZa.Commands;
using ZalmeZa.Documents;

public struct CommandSnapshot
{
	public DocumentPath Directory;
	public ModifiedEnvirionment Environment;
	public IScopeProvider Source;
	public ItemOptions Flags;
	public CommandSnapshot(DocumentPath directory, ModifiedEnvirionment environment, IScopeProvider source, ItemOptions flags)
	{
		Directory = directory;
		Environment = environment;
		Source = source;
		Flags = flags;
	}
}
