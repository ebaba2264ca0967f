// Pending (H7): minimal version of H2's BatchCommand (a command line with its directory and environment; the
// members GitCloneRunner, CommandRunner and ProcessFactory use). The lead merges it.
using ZalmeZa.Commands;
using ZalmeZa.Documents;

public class BatchCommand
{
	public readonly string CommandLine;
	public readonly DocumentPath Directory;
	public readonly ModifiedEnvirionment Environment;

	public BatchCommand(string commandLine, DocumentPath directory, ModifiedEnvirionment environment)
	{
		CommandLine = commandLine;
		Directory = directory;
		Environment = environment;
	}

	// The same program with more arguments; quoteProgram puts an unquoted program path with spaces in quotes first.
	public BatchCommand lu1(string arguments, bool quoteProgram)
	{
		var program = CommandLine ?? "";
		if (quoteProgram && program.IndexOf(' ') != -1 && !program.StartsWith("\""))
			program = "\"" + program + "\"";
		return new BatchCommand(string.IsNullOrEmpty(arguments) ? program : program + " " + arguments, Directory, Environment);
	}

	public override string ToString() => CommandLine;
}
