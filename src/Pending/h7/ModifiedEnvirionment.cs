// Pending (H7): minimal version of H2's ModifiedEnvirionment (Records of name/value); the lead merges it.
namespace ZalmeZa.Commands
{
	public class ModifiedEnvirionment
	{
		public Record[] Records;

		public class Record
		{
			public string VariableName;
			public string Value;
		}
	}
}
