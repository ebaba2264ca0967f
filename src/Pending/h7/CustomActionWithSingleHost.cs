// Pending (H7): minimal version of H2's CustomActionWithSingleHost (what CommandLineAction uses); the lead merges it.
namespace ZalmeZa.Commands
{
	[System.Serializable]
	public class CustomActionWithSingleHost
	{
		public RemoteHostSettings RemoteHost;

		public virtual int IconIndex => 0;
	}
}
