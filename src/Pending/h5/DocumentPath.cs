// Pending (H5): DocumentPath (owner H2), the members the terminal files use: a path on the local machine or on a target.
namespace ZalmeZa.Documents
{
	public class DocumentPath
	{
		public readonly string FullPath;
		public readonly string TargetID;

		public DocumentPath(string fullPath, string targetId = null, bool? isDirectory = null)
		{
			FullPath = fullPath;
			TargetID = targetId;
		}

		public override bool Equals(object obj) => obj is DocumentPath other && other.FullPath == FullPath && other.TargetID == TargetID;
		public override int GetHashCode() => (FullPath ?? "").GetHashCode();
		public static bool operator ==(DocumentPath a, DocumentPath b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(DocumentPath a, DocumentPath b) => !(a == b);
		public override string ToString() => FullPath;
	}
}
