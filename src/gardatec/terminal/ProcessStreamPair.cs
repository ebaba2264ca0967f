/*
 * Starts the command through the shell with redirected standard streams, after applying the
 * command's environment records to the child's environment, and merges stdout and stderr into one
 * anonymous pipe. Two background pump threads copy those streams into the pipe's writing end; the
 * last one to finish closes it, so a reader of Input sees end of stream once both outputs are
 * drained. Read waits for the exit code and Dispose ends the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

/// <summary>
/// Runs a command line in the platform's shell (cmd.exe on Windows, /bin/sh elsewhere) and gives CommandHost its
/// streams: <see cref="Input"/> delivers stdout and stderr as they come, <see cref="Output"/> feeds stdin.
/// </summary>
public class ProcessStreamPair : IStreamPair
{
	readonly Process _Process;
	readonly AnonymousPipeServerStream _Reader;
	readonly AnonymousPipeClientStream _Writer;
	/// <summary>
	/// Counts running pumps; the pump that takes it from 1 to 0 disposes _Writer.
	/// </summary>
	int _OpenPumps = 2;

	// The references a value may make to the inherited environment: %NAME%, ${NAME} and $NAME.
	static readonly Substitution.Delimiters[] References = { Substitution.Percent, Substitution.DollarBraces, new Substitution.Delimiters("$", "", "[a-zA-Z_][a-zA-Z0-9_]*") };

	public CommandStartInfo Info { get; }
	public Stream Input => _Reader;
	public Stream Output => _Process.StandardInput.BaseStream;

	public ProcessStreamPair(BatchCommand command)
	{
		Info = new CommandStartInfo(command, command.CommandLine);
		var startInfo = new ProcessStartInfo
		{
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
			WorkingDirectory = command.CurrentDirectory.FullPath ?? "",
		};
		if (OperatingSystem.IsWindows())
		{
			startInfo.FileName = "cmd.exe";
			startInfo.Arguments = "/c " + command.CommandLine;
		}
		else
		{
			startInfo.FileName = "/bin/sh";
			startInfo.ArgumentList.Add("-c");
			startInfo.ArgumentList.Add(command.CommandLine);
		}

		// Records apply in order: an empty value removes the variable, and a reference is looked
		// up in the environment built so far, so a later record sees values set by earlier ones.
		foreach (var record in command.Environment?.Records ?? new System.Collections.Generic.List<ZalmeZa.Commands.ModifiedEnvirionment.Record>())
		{
			if (string.IsNullOrEmpty(record.VariableName))
				continue;
			if (string.IsNullOrEmpty(record.Value))
				startInfo.Environment.Remove(record.VariableName);
			else
			{
				var value = record.Value;
				// The three syntaxes are substituted one after another, each on the result of the
				// previous one.
				foreach (var syntax in References)
					value = Substitution.Substitute(value, syntax, name => startInfo.Environment.TryGetValue(name, out var inherited) ? inherited : null);
				startInfo.Environment[record.VariableName] = value;
			}
		}

		// The pipe must exist before Process.Start, since both pumps start writing into _Writer
		// right after it.
		_Reader = new AnonymousPipeServerStream(PipeDirection.In);
		_Writer = new AnonymousPipeClientStream(PipeDirection.Out, _Reader.ClientSafePipeHandle);
		_Process = Process.Start(startInfo);
		StartPump(_Process.StandardOutput.BaseStream);
		StartPump(_Process.StandardError.BaseStream);
	}

	void StartPump(Stream source)
	{
		new Thread(() =>
		{
			var buffer = new byte[4096];
			try
			{
				int count;
				while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
				{
					// The lock keeps a stdout chunk and a stderr chunk from being written into the
					// pipe at once, so output interleaves only at read boundaries.
					lock (_Writer)
						_Writer.Write(buffer, 0, count);
				}
			}
			catch (Exception)
			{
			}
			if (Interlocked.Decrement(ref _OpenPumps) == 0)
				_Writer.Dispose();
		}) { IsBackground = true }.Start();
	}

	// A process on pipes has no terminal whose size could change.
	public void Write(ViewSize size)
	{
	}

	public int? Read(int timeout)
	{
		// Null means the process is still running after timeout milliseconds.
		if (_Process.WaitForExit(timeout))
			return _Process.ExitCode;
		return null;
	}

	public void Dispose()
	{
		try
		{
			// Kill(true) ends the whole process tree; errors, such as the process exiting in
			// between, are ignored.
			if (!_Process.HasExited)
				_Process.Kill(true);
		}
		catch (Exception)
		{
		}
		_Process.Dispose();
		_Reader.Dispose();
	}
}
