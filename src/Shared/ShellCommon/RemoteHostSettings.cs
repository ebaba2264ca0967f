using System;
using System.Linq;
using System.Xml.Serialization;

namespace ZalmeZa.Commands
{
	public class RemoteHostSettings
	{
		public string HostName;
		public TransportType Transport;
		public string UserName;

		[XmlIgnoreAttribute]
		public string UserVisibleSuffix;

		public override string ToString()
		{
			switch (Transport)
			{
				case TransportType.SSH:
					// Only the SSH form appends UserVisibleSuffix.
					return $"{UserName}@{HostName} (SSH)" + UserVisibleSuffix;
				case TransportType.Alias:
					return $"{HostName} (alias)";
				case TransportType.Vagrant:
					return $"{HostName} (vagrant)";
				case TransportType.BuiltinShortcut:
					switch (HostName)
					{
						case "BuildMachine":
							return "build machine";
						case "DeploymentMachine":
						case "DeploymnentMachine":
							return "deployment machine";
						default:
							break;
					}
					// An unrecognized built-in shortcut name falls through to "(unspecified)".
					break;
				case TransportType.None:
					return "local machine";
				case TransportType.LinuxSubsystem:
					return "(Windows 10 Linux subsystem)";
				case TransportType.CustomTarget:
					return $"{UserName} (custom target)";
				case TransportType.ManagedVM:
					return $"{HostName} ({UserName} VM)";
			}

			return "(unspecified)";
		}

		public static string GetUserFriendlyComputerName(RemoteHostSettings settings)
		{
			if (settings == null || string.IsNullOrEmpty(settings.HostName))
				return "local computer";
			return settings.HostName;
		}

		/// <summary>
		/// For example, "host:22" becomes "host". With no colon, the whole HostName is returned.
		/// </summary>
		public string HostNameWithoutPort => StringTools.SubstringBeforeFirst(HostName, ':', HostName);

		/// <summary>
		/// Equality ignores UserVisibleSuffix. That stays consistent with GetHashCode, which uses
		/// only HostName.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(!(obj is RemoteHostSettings))
				return false;

			var other = (obj as RemoteHostSettings);
			if (HostName != other.HostName)
				return false;
			if (Transport != other.Transport)
				return false;
			if (UserName != other.UserName)
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			// A null HostName hashes like "", so null and empty names collide, which the hash
			// contract allows.
			if (HostName == null)
				return "".GetHashCode();

			return HostName.GetHashCode();
		}

		public RemoteHostSettings Clone()
		{
			return new RemoteHostSettings() { HostName = this.HostName, Transport = this.Transport, UserName = this.UserName, UserVisibleSuffix = this.UserVisibleSuffix };
		}

		public string ShortName
		{
			get
			{
				if (string.IsNullOrEmpty(UserName))
					return HostName;

				return UserName + "@" + HostName;
			}
		}

		/// <summary>
		/// This is false for local settings (Transport None) and for an empty host name.
		/// </summary>
		public bool Valid => !string.IsNullOrEmpty(HostName) && Transport != TransportType.None;

		public static bool ExtractHostName(RemoteHostSettings settings, out string hostName)
		{
			if (settings == null || string.IsNullOrEmpty(settings.HostName))
			{
				hostName = null;
				return false;
			}

			hostName = settings.HostName;
			return true;
		}

		public string UserFriendlyHostName
		{
			get
			{
				if (Transport == TransportType.LinuxSubsystem)
					return "Linux Subsystem";
				else if (Transport == TransportType.BuiltinShortcut)
				{
					switch (HostName)
					{
						case "BuildMachine":
							return "build machine";
						case "DeploymentMachine":
						case "DeploymnentMachine":
							return "deployment machine";
					}
				}
				else if (Transport == TransportType.Vagrant)
					return "Vagrant box";
				// Any other case returns the raw HostName, including unknown shortcut names.
				return HostName;
			}
		}

		public string GetURLQualifier(string protocol)
		{
			switch (Transport)
			{
				case TransportType.LinuxSubsystem:
					return protocol + "-lxss://" + HostName;
				case TransportType.Vagrant:
					return protocol + "-vagrant://" + UserName + "@" + HostName;
				case TransportType.SSH:
					return protocol + "-ssh://" + UserName + "@" + HostName;
				case TransportType.ManagedVM:
					return protocol + "-vm://" + UserName + "@" + HostName;
				default:
					throw new Exception($"Cannot derive a URL qualifier for remote host settings: {this}");
			}
		}

		/// <summary>
		/// Each access builds a new instance, so a caller can modify the result without affecting
		/// others.
		/// </summary>
		public static RemoteHostSettings BuildMachineShortcut => new RemoteHostSettings() { Transport = TransportType.BuiltinShortcut, HostName = "BuildMachine" };
		public static RemoteHostSettings DeploymentMachineShortcut => new RemoteHostSettings() { Transport = TransportType.BuiltinShortcut, HostName = "DeploymentMachine" };

		public bool UsesVariables => UserName?.Contains("$") == true || HostName?.Contains("$") == true;

		public static bool IsValid(RemoteHostSettings settings) => settings != null && settings.Valid;

		/// <summary>
		/// A null argument compares as a fresh instance with default fields, so two nulls are
		/// equal.
		/// </summary>
		public static bool AreEqual(RemoteHostSettings first, RemoteHostSettings second)
		{
			if (first == null)
				first = new RemoteHostSettings();
			if (second == null)
				second = new RemoteHostSettings();

			return first.Equals(second);
		}

		public static RemoteHostSettings TryParseURL(string protocol, string url, out string path)
		{
			path = null;
			int p = url.IndexOf("://");

			if (p < 0)
				return null;

			var prefix = url.Substring(0, p);
			if (!prefix.StartsWith(protocol + "-"))
				return null;

			prefix = prefix.Substring(protocol.Length + 1);
			var rest = url.Substring(p + 3);
			p = rest.IndexOf('/');
			// With no slash after the host, path becomes "".
			if (p < 0)
				p = rest.Length;

			path = rest.Substring(p);
			if (prefix == "lxss")
				return new RemoteHostSettings() { Transport = TransportType.LinuxSubsystem, HostName = rest.Substring(0, p) };

			var userAndHost = StringTools.SplitKeyValue(rest.Substring(0, p), '@', null, null);
			if (prefix == "ssh")
				return new RemoteHostSettings() { Transport = TransportType.SSH, UserName = userAndHost.Key, HostName = userAndHost.Value };
			else if (prefix == "vm")
				return new RemoteHostSettings() { Transport = TransportType.ManagedVM, UserName = userAndHost.Key, HostName = userAndHost.Value };
			else if (prefix == "vagrant")
				return new RemoteHostSettings() { Transport = TransportType.Vagrant, UserName = userAndHost.Key, HostName = userAndHost.Value };

			// An unrecognized transport prefix returns null, but path has already been set by this
			// point.
			return null;
		}
	}
}
