/*
 * Describes a terminal's project-level context: a fixed set of built-in artifacts plus settings
 * and local preferences. Each artifact type extends an environment, directory-history or
 * command-history type with a shared interface that adds a name and an icon, so different kinds
 * can be listed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.Terminal;
using ZalmeZa.Tools;
using ZalmeZa.VisualStudioIntegration;

namespace GardaTec.Terminal
{
	public class ProjectLevelSmartTerminalContext
	{
		public readonly IProjectLevelArtifact[] BuiltInArtifacts;
		public ProjectLevelSmartTerminalContext(IEnumerable<IProjectLevelArtifact> builtInArtifacts)
		{
			// A null sequence becomes an empty array, and ToArray takes its own array, so later
			// changes to the source sequence do not alter BuiltInArtifacts.
			BuiltInArtifacts = (builtInArtifacts ?? new IProjectLevelArtifact[0]).ToArray();
		}
		public CommonTerminalSettings Settings { get; set; }
		public SmartTerminalPreferences LocalPreferences { get; set; }
		public interface IProjectLevelArtifact
		{
			BuildArtifactIcon Icon { get; }
			string Name { get; }
		}

		public enum BuildArtifactIcon
		{
			None,
			Build,
			Linux,
			Windows,
		}

		public class NamedEnvironmentWithIcon : NamedEnvironment, IProjectLevelArtifact
		{
			public BuildArtifactIcon Icon { get; set; }
			/// <summary>
			/// The interface Name is implemented explicitly and forwards to the name inherited from
			/// NamedEnvironment, so no second name is stored.
			/// </summary>
			string IProjectLevelArtifact.Name => base.Name;
		}

		public class NamedDirectory : SmartTerminalPreferences.DirectoryHistoryEntry, IProjectLevelArtifact
		{
			public string Name { get; set; }
			public BuildArtifactIcon Icon { get; set; }
		}

		public class NamedCommand : SmartTerminalPreferences.CommandHistoryEntry, IProjectLevelArtifact
		{
			public string Name { get; set; }
			public DocumentPath Directory { get; set; }
			public ModifiedEnvirionment Environment;

			public BuildArtifactIcon Icon { get; set; }

			/// <summary>
			/// Builds the command from CommandLine, the Directory property and Environment; the
			/// inherited WorkingDirectory is not used here.
			/// </summary>
			public BatchCommand ToPortableCommand()
			{
				return new BatchCommand(CommandLine, Directory, Environment);
			}
		}
	}
}
