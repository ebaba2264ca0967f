using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using ZalmeZa.Commands;

// Starts a command-line process with redirected streams and passes its output lines to an IRecordHandler.
// Subclasses (ProcessOutputReader) decide how the streams are read.
public abstract class ProcessRunner : IScriptSession
{
	protected Process process;
	readonly IRecordHandler handler;
	readonly ProcessSignals.IInterruptHost interruptHost;
	readonly bool useCtrlBreak, usesBreakWrapper;
	ProcessSignals.IInterruptWatcher watcher;

	// breakWrapperPath: a wrapper program that turns ProcessSignals.SignalBreak() into a Ctrl-Break/Ctrl-C for the command.
	public ProcessRunner(CommandLineAction action, IRecordHandler handler, string breakWrapperPath = null, bool useCtrlBreak = false, ProcessSignals.IInterruptHost interruptHost = null, bool start = true)
		: this(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, handler, breakWrapperPath, useCtrlBreak, interruptHost, start, action.BackgroundMode == true)
	{
	}

	public ProcessRunner(string command, string arguments, string workingDirectory, ModifiedEnvirionment environment, IRecordHandler handler, string breakWrapperPath, bool useCtrlBreak, ProcessSignals.IInterruptHost interruptHost, bool start)
		: this(command, arguments, workingDirectory, environment, handler, breakWrapperPath, useCtrlBreak, interruptHost, start, false)
	{
	}

	ProcessRunner(string command, string arguments, string workingDirectory, ModifiedEnvirionment environment, IRecordHandler handler, string breakWrapperPath, bool useCtrlBreak, ProcessSignals.IInterruptHost interruptHost, bool start, bool background)
	{
		this.handler = handler;
		this.interruptHost = interruptHost;
		this.useCtrlBreak = useCtrlBreak;
		var startInfo = new ProcessStartInfo(command, arguments ?? "")
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		if (!string.IsNullOrEmpty(workingDirectory))
			startInfo.WorkingDirectory = workingDirectory;
		// The cast gives ?? a common type with the empty array. Records apply in order, so a value
		// can expand variables set by earlier records.
		foreach (var record in (System.Collections.Generic.IEnumerable<ModifiedEnvirionment.Record>)environment?.Records ?? new ModifiedEnvirionment.Record[0])
		{
			if (record.Value == null)
				startInfo.Environment.Remove(record.VariableName);
			else
				startInfo.Environment[record.VariableName] = ExpandVariables(record.Value, startInfo);
		}
		usesBreakWrapper = ProcessSignals.ApplyBreakWrapper(breakWrapperPath, background, startInfo);
		process = new Process { StartInfo = startInfo };
		if (start)
			Start();
	}

	// %NAME% (Windows style) and $NAME (Unix style) refer to the variables the process would otherwise get.
	static string ExpandVariables(string value, ProcessStartInfo startInfo)
	{
		// "%HOME%/x" and "$HOME/x" both become HOME's value followed by "/x". Unknown names stay
		// as written.
		return Regex.Replace(value, @"%([^%=]+)%|\$([A-Za-z_][A-Za-z0-9_]*)", m =>
		{
			var name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
			return startInfo.Environment.TryGetValue(name, out var v) && v != null ? v : m.Value;
		});
	}

	public void Start()
	{
		process.Exited += (s, e) =>
		{
			// Flush waits for the exit, so output is handled before the handler sees the session
			// removed.
			Flush();
			watcher?.Finish();
			handler?.Remove(this, process.ExitCode);
		};
		process.Start();
		BeginReading();
		// Set only after reading has begun, so Exited never fires before the output readers are
		// attached.
		process.EnableRaisingEvents = true;
	}

	protected abstract void BeginReading();

	protected void RaiseOutput(Direction2 channel, string line)
	{
		handler?.Add(this, channel, line);
	}

	public virtual void Flush()
	{
		process.WaitForExit();
	}

	public int? ExitCode => process.HasExited ? process.ExitCode : (int?)null;

	public bool IsAlive => !process.HasExited;

	public bool Poll() => IsAlive;

	public void Write(string text)
	{
		process.StandardInput.Write(text);
		process.StandardInput.Flush();
	}

	// Asks the command to stop: through the break wrapper if there is one, otherwise by ending it.
	public void Interrupt()
	{
		// If there is no break wrapper, or the signal cannot be sent, the process tree is killed
		// instead.
		if (!usesBreakWrapper || !ProcessSignals.SignalBreak(process.Id))
		{
			Kill();
			return;
		}
		if (interruptHost != null)
		{
			// Repeated interrupts replace the earlier watcher, so only one runs.
			watcher?.Dispose();
			watcher = ProcessSignals.CreateInterruptWatcher(useCtrlBreak, interruptHost);
			watcher.Start();
		}
	}

	public void Kill()
	{
		try
		{
			if (!process.HasExited)
				process.Kill(true);
		}
		catch (InvalidOperationException)
		{
		}
	}

	public void Dispose()
	{
		Kill();
		watcher?.Dispose();
	}
}
