/*
 * Pairs a batch command with a terminal view size as an immutable value whose two fields are set
 * only by its constructor.
 */
using System;
using System.Runtime.CompilerServices;
using GardaTec.Terminal;
using GardaTec.Tools;
using ZalmeZa.Commands;
using ZalmeZa.Core;
using ZalmeZa.Documents;
using ZalmeZa.Terminal;
using ZalmeZa.Tools;

public struct CommandWithEnvironment
{
	public readonly BatchCommand Command;
	public readonly ViewSize TerminalSize;
	public CommandWithEnvironment(BatchCommand command, ViewSize terminalSize)
	{
		Command = command;
		TerminalSize = terminalSize;
	}
}
