using ZalmeZa.Commands;
using ZalmeZa.Documents;

/// <summary>A command line to run in a directory (possibly on a remote target, see <see cref="DocumentPath.TargetID"/>) with environment changes.</summary>
public class BatchCommand
{
    public readonly string CommandLine;
    public readonly DocumentPath CurrentDirectory;
    public readonly ModifiedEnvirionment Environment;
    public string Name => CommandLine;

    public BatchCommand(string commandLine, DocumentPath currentDirectory, ModifiedEnvirionment environment)
    {
        CommandLine = commandLine;
        CurrentDirectory = currentDirectory;
        Environment = environment;
    }

    /// <summary>
    /// Returns the same command with other arguments: <paramref name="append"/> adds them after the current ones,
    /// otherwise they replace everything after the executable (the first, possibly quoted, token).
    /// </summary>
    public BatchCommand WithArguments(string arguments, bool append)
    {
        string commandLine = CommandLine ?? "";
        if (!append)
        {
            commandLine = commandLine.TrimStart();
            int end;
            // A quoted executable runs to its closing quote; with no closing quote, the whole line
            // counts as the executable. For example, "\"my tool\" -v" keeps "\"my tool\"".
            if (commandLine.StartsWith("\""))
            {
                end = commandLine.IndexOf('"', 1);
                end = end < 0 ? commandLine.Length : end + 1;
            }
            else
            {
                end = commandLine.IndexOf(' ');
                if (end < 0)
                    end = commandLine.Length;
            }
            commandLine = commandLine.Substring(0, end);
        }
        // Null or empty arguments add nothing. With an empty command, the arguments alone become
        // the command line.
        if (!string.IsNullOrEmpty(arguments))
            commandLine = commandLine.Length == 0 ? arguments : commandLine + " " + arguments;
        return new BatchCommand(commandLine, CurrentDirectory, Environment);
    }

    public override string ToString() => CommandLine;
}
