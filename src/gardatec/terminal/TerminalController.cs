/*
 * Runs one command at a time over an IStreamPair and reports it through Received as StartedEvent,
 * OutputEvent and CompletedEvent. A reader thread decodes output into a locked pending string and
 * nudges a throttled flush. A wait thread polls for the exit code and, on exit, starts a 50 ms
 * timer on the dispatcher. FlushPendingOutput drains the text, then reports completion, stops the
 * timer and disposes the command. Writes and size updates are queued on a SemaphoreWorker.
 */
using System;
using System.Threading;

public class CommandHost : NotifyingModel, IInputSink, IDisposable
{
	RunningCommand _Process;
	string _SearchString;
	readonly ThrottledAction _FlushThrottle;
	readonly DispatchContext _Dispatcher;
	readonly IServiceHost _Timer;
	ViewSize _Target;

	public CommandHost(DispatchContext dispatcher)
	{
		// The reader thread calls Step on this after each decoded chunk, and that triggers
		// FlushPendingOutput.
		_FlushThrottle = new ThrottledAction(dispatcher, 300, 10, FlushPendingOutput);
		_Dispatcher = dispatcher;
		_Timer = dispatcher.CreateTimer(50, OnTimer, false);
	}

	void OnTimer(object sender, EventArgs e)
	{
		FlushPendingOutput();
	}

	private void FlushPendingOutput()
	{
		// The field is copied to a local so the checks below work on a single instance.
		var process = _Process;
		if (process == null)
			return;

		CommandEvent.CompletedEvent exit;
		var text = process.TakePendingOutput(out exit);
		// Output is raised before the CompletedEvent, so the last text precedes completion.
		if (text != null)
			Received?.Invoke(this, new CommandEvent.OutputEvent(text));

		if (exit != null)
		{
			Received?.Invoke(this, exit);
			_Timer.Stop();
			ActionDisposable.Dispose(ref _Process);
		}
	}

	public ViewSize TerminalSize
	{
		get => _Target;
		set
		{
			_Target = value;
			_Process?.backend?.Write(TerminalSize);
		}
	}

	public string SearchString
	{
		get => _SearchString;
		set
		{
			_SearchString = value;
			RaisePropertyChanged(nameof(SearchString));
		}
	}

	public bool IsRunningCommand => _Process?.IsRunning ?? false;

	/// <summary>
	/// Passing the backend that is already running does nothing. Otherwise the old command's output
	/// is flushed first, and then an interrupted CompletedEvent with exit code -1 and zero duration
	/// is raised for it.
	/// </summary>
	public void BeginCommand(IStreamPair terminal)
	{
		if (terminal == _Process?.backend)
			return;

		FlushPendingOutput();

		if (_Process != null)
		{
			Received?.Invoke(this, new CommandEvent.CompletedEvent(-1, TimeSpan.Zero, _Process.tracker) { Interrupted = true });
			_Timer.Stop();
			ActionDisposable.Dispose(ref _Process);
		}

		CommandTracker tracker = null;
		var command = new CommandEvent.StartedEvent(terminal.Info);
		Received?.Invoke(this, command);
		// The tracker is read after the invoke so a Received handler can set it. It stays null if
		// no handler does.
		tracker = command.Tracker;

		_Process = new RunningCommand(this, terminal, tracker);
		_Process.StartThreads();
		RaisePropertyChanged(nameof(IsRunningCommand));
	}

	/// <summary>
	/// Writes are dropped when no command is running.
	/// </summary>
	public void Write(byte[] line, Grade grade)
	{
		_Process?.Write(line, grade);
	}

	public void Dispose()
	{
		_Timer.Stop();
		ActionDisposable.Dispose(ref _Process);
	}

	public void RequestPrompt()
	{
		Received?.Invoke(this, new CommandEvent.PromptEvent());
	}

	public event EventHandler<CommandEvent> Received;

	class RunningCommand : IDisposable
	{
		readonly CommandHost _Owner;
		bool _Disposed;
		public readonly IStreamPair backend;
		readonly Thread _ReadThread;
		SemaphoreWorker _Executor;

		public bool IsRunning { get; private set; }
		object _LockObject;
		string _PendingData;
		DateTime _StartTime;
		DateTime _EndTime;
		int? _ExitCode;
		bool _ReadFinished;

		public readonly CommandTracker tracker;

		public RunningCommand(CommandHost owner, IStreamPair process, CommandTracker commandTracker)
		{
			IsRunning = true;
			_LockObject = new object();
			_Owner = owner;
			backend = process;

			_ReadThread = new Thread(ReadThreadProc);
			_Executor = new SemaphoreWorker();

			_StartTime = DateTime.Now;
			tracker = commandTracker;
			var size = owner.TerminalSize;
			// The initial size is sent only when it is known (Columns > 0). It is queued on the
			// executor, so it goes ahead of any later Write.
			if (size.Columns > 0)
				_Executor.Enqueue(() => backend.Write(size));
		}

		public void StartThreads()
		{
			_ReadThread.Start();
			new Thread(WaitThreadProc).Start();
		}

		void WaitThreadProc()
		{
			while (!_Disposed)
			{
				try
				{
					// The wait thread polls with Read(500) until it gets an exit code or the
					// command is disposed. Exceptions are swallowed and the poll repeats.
					var exitCodeIfExited = backend.Read(500);
					if (exitCodeIfExited.HasValue)
					{
						int exitCode = exitCodeIfExited.Value;
						IsRunning = false;
						_Owner._Dispatcher.Dispatch(() =>
						{
							_EndTime = DateTime.Now;
							_ExitCode = exitCode;
							// The timer keeps flushing until TakePendingOutput reports completion.
							_Owner._Timer.Start();
							_Owner.FlushPendingOutput();
							_Owner.RaisePropertyChanged(nameof(IsRunningCommand));
						}, Phase.None);
						break;
					}
				}
				catch
				{
				}
			}
		}

		void ReadThreadProc()
		{
			try
			{
				var stream = backend.Input;
				byte[] buffer = new byte[65536];
				var decoder = new Utf8ChunkDecoder();
				for (; ; )
				{
					var count = stream.Read(buffer, 0, buffer.Length);
					if (count <= 0)
						break;
					var text = decoder.Decode(buffer, 0, count);
					if (!string.IsNullOrEmpty(text))
					{
						lock (_LockObject)
						{
							// Output is appended only while this is still the host's current
							// command, so text from a replaced command is dropped.
							if (_Owner._Process == this)
								_PendingData += text;
						}

						_Owner._FlushThrottle.Step(false);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// This runs however the read loop ends, whether at end of stream or on an
				// exception.
				_Owner._Dispatcher.Dispatch(OnReadFinished, Phase.None);
			}
		}

		public void Dispose()
		{
			_Disposed = true;
			_Executor.Dispose();
			backend.Dispose();
		}

		public void Write(byte[] line, Grade grade)
		{
			_Executor.Enqueue(() =>
			{
				backend.Output.Write(line, 0, line.Length);
				backend.Output.Flush();
			});
		}

		public string TakePendingOutput(out CommandEvent.CompletedEvent exit)
		{
			exit = null;
			// Completion needs the exit to have been recorded, and then either the reader is
			// finished or 500 ms have passed. For example, with an exit at T and the reader still
			// open, the 50 ms timer reports completion on the first tick after T+500 ms.
			if (_EndTime != default(DateTime) && (_ReadFinished || (DateTime.Now - _EndTime).TotalMilliseconds > 500))
			{
				exit = new CommandEvent.CompletedEvent(_ExitCode, DateTime.Now - _StartTime, tracker);
			}
			lock (_LockObject)
			{
				// This returns all text gathered since the last call and resets it. The result is
				// null when nothing is pending.
				return Interlocked.Exchange(ref _PendingData, null);
			}
		}

		void OnReadFinished()
		{
			_ReadFinished = true;
			_Owner.FlushPendingOutput();
		}
	}
}

public class CommandEvent : EventArgs
{
	public class OutputEvent : CommandEvent
	{
		public readonly string Text;

		public OutputEvent(string text)
		{
			Text = text;
		}
	}

	public class CompletedEvent : CommandEvent
	{
		public readonly int? ExitCode;
		public readonly TimeSpan Duration;
		public readonly CommandTracker Tracker;
		public bool Interrupted;

		public CompletedEvent(int? exitCode, TimeSpan elapsed, CommandTracker tracker)
		{
			ExitCode = exitCode;
			Duration = elapsed;
			Tracker = tracker;
		}

		public string DurationText
		{
			get
			{
				// For example, 0.25 s gives "250.0 milliseconds", 3.2 s gives "3.2 seconds" and
				// 12.6 s gives "13 seconds".
				if (Duration.TotalSeconds <= 1)
					return string.Format("{0:f1} milliseconds", Duration.TotalMilliseconds);
				if (Duration.TotalSeconds <= 5)
					return string.Format("{0:f1} seconds", Duration.TotalSeconds);
				return string.Format("{0:f0} seconds", Duration.TotalSeconds);
			}
		}
	}

	public class StartedEvent : CommandEvent
	{
		public readonly CommandStartInfo StartInfo;
		/// <summary>
		/// This is writable so Received handlers can attach a tracker, which BeginCommand then
		/// hands to the command.
		/// </summary>
		public CommandTracker Tracker;

		public StartedEvent(CommandStartInfo startInfo)
		{
			StartInfo = startInfo;
		}
	}

	public class PromptEvent : CommandEvent
	{
	}
}

public struct CommandStartInfo
{
	public readonly string Command;
	public readonly BatchCommand Shell;

	public CommandStartInfo(BatchCommand shell, string command)
	{
		Shell = shell;
		Command = command;
	}
}
