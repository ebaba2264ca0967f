using System;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;

// Turns a BatchCommand into a process to start: the program and its arguments, with a tool directory
// (e.g. the one holding the extractor tools) searched first.
public class ProcessFactory : IExpressionParser
{
	readonly string toolDirectory;

	public ProcessFactory(string toolDirectory)
	{
		this.toolDirectory = toolDirectory;
	}

	class ShellProcess : IShellProcess
	{
		public string Command { get; set; }
		public string Arguments { get; set; }
		public string WorkingDirectory { get; set; }
		public ModifiedEnvirionment Environment { get; set; }
	}

	public IShellProcess Parse(BatchCommand command, ViewFlags flags = ViewFlags.None)
	{
		// A null command line counts as empty. Leading blanks are dropped so the quote test sees
		// the first real character.
		var line = (command.CommandLine ?? "").TrimStart();
		string program, arguments;
		if (line.StartsWith("\""))
		{
			// With no closing quote, the rest of the line is the program and there are no
			// arguments. For example, "\"C:\\a b\\x.exe\" -y" gives C:\a b\x.exe and -y.
			int end = line.IndexOf('"', 1);
			program = end < 0 ? line.Substring(1) : line.Substring(1, end - 1);
			arguments = end < 0 ? "" : line.Substring(end + 1).TrimStart();
		}
		else
		{
			// An unquoted program ends at the first space or tab.
			int end = line.IndexOfAny(new[] { ' ', '\t' });
			program = end < 0 ? line : line.Substring(0, end);
			arguments = end < 0 ? "" : line.Substring(end + 1).TrimStart();
		}

		var ext = Path.GetExtension(program).ToLowerInvariant();
		if (ext == ".bat" || ext == ".cmd")
		{
			// The whole original line is handed to cmd.exe, so "build.cmd x" runs as cmd.exe /c
			// "build.cmd x".
			arguments = "/c \"" + line + "\"";
			program = "cmd.exe";
		}

		// ToArray copies the records, so the command's own environment is left unchanged. A null
		// Environment or null Records gives no records.
		var records = command.Environment?.Records?.ToArray() ?? new ModifiedEnvirionment.Record[0];
		if (!string.IsNullOrEmpty(toolDirectory))
		{
			// a process is looked up in the caller's PATH, so a program in the tool directory gets its full path;
			// the tool directory also leads the PATH the program (e.g. a batch file) passes on
			foreach (var candidate in new[] { program, program + ".exe" })
				if (Path.GetFileName(candidate) == candidate && File.Exists(Path.Combine(toolDirectory, candidate)))
				{
					// Only a bare file name is looked up, first as given and then with .exe
					// appended. The first one found in the tool directory wins.
					program = Path.Combine(toolDirectory, candidate);
					break;
				}
			// Put before the command's own records. With C:\tools on Windows the value is
			// "C:\tools;%PATH%".
			records = new[] { new ModifiedEnvirionment.Record { VariableName = "PATH", Value = toolDirectory + Path.PathSeparator + "%PATH%" } }.Concat(records).ToArray();
		}

		// command.CurrentDirectory must not be null.
		return new ShellProcess
		{
			Command = program,
			Arguments = arguments,
			WorkingDirectory = command.CurrentDirectory.FullPath,
			Environment = new ModifiedEnvirionment { Records = records.ToList() },
		};
	}
}
