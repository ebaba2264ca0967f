using System;
using System.Collections.Generic;

// Runs a BatchCommand to its end, reporting its output lines (or the progress parsed from them) to an IRecord.
public static class CommandRunner
{
	/// <summary>
	/// Only the last 20 lines are kept for the failure message.
	/// </summary>
	const int KeptLines = 20;

	class RecordHandler : IRecordHandler
	{
		readonly IRecord record;
		readonly Func<string, double?> progressParser;
		readonly bool quiet;
		public readonly Queue<string> LastLines = new Queue<string>();

		public RecordHandler(IRecord record, Func<string, double?> progressParser, bool quiet)
		{
			this.record = record;
			this.progressParser = progressParser;
			this.quiet = quiet;
		}

		public void Add(IScriptSession session, Direction2 direction, string text)
		{
			lock (LastLines)
			{
				// Every line is queued, including progress lines and lines not logged when quiet,
				// so a failure can quote it.
				LastLines.Enqueue(text);
				if (LastLines.Count > KeptLines)
					LastLines.Dequeue();
			}
			var progress = progressParser?.Invoke(text);
			if (progress.HasValue)
				record?.ReportProgress(progress.Value, text);
			else if (!quiet && record?.Progress != null)
				record.WriteDebugLine(text, LogLevel.Info);
		}

		public void Remove(IScriptSession session, int? code)
		{
		}
	}

	// quiet: output lines that carry no progress are not logged (they are still quoted if the command fails).
	public static void Run(IExpressionParser parser, BatchCommand command, IRecord record, Func<string, double?> progressParser = null, bool quiet = false)
	{
		var shell = parser.Parse(command);
		var handler = new RecordHandler(record, progressParser, quiet);
		using (var reader = new ProcessOutputReader(shell.Command, shell.Arguments, shell.WorkingDirectory, shell.Environment, handler))
		using (record?.BeginScope(reader.Kill, true))
		{
			reader.Flush();
			// Cancellation is checked first, so a process killed through the scope reports as
			// cancelled rather than as a failed exit code.
			if (record?.IsCancellationRequested == true)
				throw new OperationCanceledException();
			if (reader.ExitCode != 0)
				throw new Exception(string.Format("{0} exited with code {1}:\n{2}", command.CommandLine, reader.ExitCode, string.Join("\n", handler.LastLines)));
		}
	}

}
