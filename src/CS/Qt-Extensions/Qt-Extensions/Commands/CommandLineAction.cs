using System;
using System.Xml.Serialization;

namespace ZalmeZa.Commands
{
	[Serializable]
	public class CommandLineAction : CustomActionWithSingleHost
	{
		public string Command, Arguments, WorkingDirectory;
		public ModifiedEnvirionment Environment;
		public bool? BackgroundMode;

		public CommandLineAction()
		{
		}

		[XmlIgnore]
		public string CommandLine => Command + " " + Arguments;

		public override string ToString()
		{
			string suffix = BackgroundMode == true ? " [background]" : "";
			
			if (Command != null)
			{
				if(RemoteHost != null)
					return $"Run \"{Command} {Arguments}\" in directory \"{WorkingDirectory}\" on {RemoteHost.ToString()}" + suffix;
				else
					return $"Run \"{Command} {Arguments}\" in directory \"{WorkingDirectory}\" on local computer" + suffix;
			}

			return "Undefined command-line command";
		}

		/// <summary>
		/// This is a shallow copy, so RemoteHost and Environment references stay shared with the
		/// source.
		/// </summary>
		public CommandLineAction Clone() => (CommandLineAction)MemberwiseClone();

		public void AppendArguments(string extraArguments)
		{
			if (string.IsNullOrEmpty(Arguments))
				Arguments = extraArguments;
			else
				Arguments = Arguments + " " + extraArguments;
		}
		public override int IconIndex => 1;

		public CommandLineAction ReplaceRemoteHost(RemoteHostSettings host)
		{
			// The action is changed in place and this is returned so calls can be chained.
			RemoteHost = host;
			return this;
		}

		/// <summary>
		/// The passed action is never modified. A null action yields a fresh one carrying the host.
		/// </summary>
		public static CommandLineAction ReplaceHost(CommandLineAction action, RemoteHostSettings host)
		{
			CommandLineAction ret = (action == null) ? new CommandLineAction() : action.Clone();
			ret.ReplaceRemoteHost(host);
			return ret;
		}
	}
}
