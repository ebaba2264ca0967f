using System;
using System.Text.RegularExpressions;

public class GitCloneRunner
	{
		private readonly Regex progressRegex;
		private readonly IExpressionParser parser;
		private readonly BatchCommand gitCommand;

		public GitCloneRunner(IExpressionParser parser, BatchCommand gitCommand, string progressPattern =null)
		{
			// The default pattern captures the whole percent after a colon and spaces or tabs. For
			// example, "Receiving objects:  42%" gives 0.42.
			progressRegex = new Regex(progressPattern ?? @":[ \t]+([0-9]+)%");
			this.parser = parser;
			this.gitCommand = gitCommand;
		}

		private double? ParseProgress(string line)
		{
			if (line == null)
				return null;

			var match = progressRegex.Match(line);
			// A custom pattern needs group 1 to match digits only, or int.Parse throws.
			if (match.Success)
				return int.Parse(match.Groups[1].Value) / 100.0;

			return null;
		}

		public CloneOperation StartClone(string repository, string directory, string branch=null, bool recursive=false)
		{
			var s = "clone " + QuoteArgument(repository) + " " + QuoteArgument(directory) + " --progress";
			if (!string.IsNullOrEmpty(branch))
				s += " -b " + QuoteArgument(branch);
			if (recursive)
				s += " --recursive";

			var command = gitCommand.WithArguments(s, true);
			return new CloneOperation(this, command, "Cloning " + repository + "...");
		}

		private static string QuoteArgument(string value)
		{
			// Backslashes before a quote are doubled and the quote is escaped. Trailing
			// backslashes are doubled so they don't escape the closing quote. For example, C:\dir\
			// becomes "C:\dir\\".
			var escaped = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
			escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
			return "\"" + escaped + "\"";
		}

		public class CloneOperation
		{
			private GitCloneRunner owner;
			private BatchCommand command;

			public CloneOperation(GitCloneRunner owner, BatchCommand command, string description)
			{
				this.owner = owner;
				this.command = command;
			}

			public void Execute(IRecord record)
			{
				CommandRunner.Run(owner.parser, command, record, owner.ParseProgress, true);
			}
		}
	}
