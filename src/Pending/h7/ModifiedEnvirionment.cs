// Pending (H7): minimal version of H2's ModifiedEnvirionment (Records of name/value); the lead merges it.
namespace ZalmeZa.Commands
{
	[System.Serializable]
	public class ModifiedEnvirionment
	{
		public Record[] Records;
		public System.Collections.Generic.List<string> Variables = new System.Collections.Generic.List<string>();

		public class Record
		{
			public string VariableName;
			public string Value;
		}
	}
}
