// Pending (H7): minimal version of H3's IShellProcess, as CommandRunner needs it: a command parsed into what a
// ProcessRunner starts. The lead merges it.
public interface IShellProcess
{
    string Command { get; }
    string Arguments { get; }
    string WorkingDirectory { get; }
    ZalmeZa.Commands.ModifiedEnvirionment Environment { get; }
}
