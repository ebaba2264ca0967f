// Pending (H7): minimal version of H2's DocumentPath (what BatchCommand and its callers use); the lead merges it.
namespace ZalmeZa.Documents
{
	public class DocumentPath
	{
		public readonly string FullPath;

		public DocumentPath(string path)
		{
			FullPath = path;
		}

		public override string ToString() => FullPath;
	}
}
