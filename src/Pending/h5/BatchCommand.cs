using ZalmeZa.Commands;
using ZalmeZa.Documents;

// Pending (H5): BatchCommand (owner H2), the members the terminal files use.
public class BatchCommand
{
	public readonly string CommandLine;
	public readonly DocumentPath CurrentDirectory;
	public readonly ModifiedEnvirionment Environment;

	public BatchCommand(string commandLine, DocumentPath currentDirectory, ModifiedEnvirionment environment)
	{
		CommandLine = commandLine;
		CurrentDirectory = currentDirectory;
		Environment = environment;
	}
}
