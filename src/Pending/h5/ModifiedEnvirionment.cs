using System.Collections.Generic;

// Pending (H5): ModifiedEnvirionment (owner H2), the members the terminal files use: a list of NAME=value changes.
namespace ZalmeZa.Commands
{
	public class ModifiedEnvirionment
	{
		public List<Record> Records = new List<Record>();

		public class Record
		{
			public string VariableName;
			public string Value;

			public static Record FromString(string line)
			{
				line = line?.Trim() ?? "";
				int index = line.IndexOf('=');
				if (index < 0)
					return new Record { VariableName = line };
				return new Record { VariableName = line.Substring(0, index).Trim(), Value = line.Substring(index + 1).Trim() };
			}
		}
	}
}
