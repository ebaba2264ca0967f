namespace ZalmeZa.Documents
{
    // Minimal stand-in for H2's DocumentPath (contract files name it only in signatures).
    public struct DocumentPath
    {
        public readonly string FullPath;
        public DocumentPath(string path) { FullPath = path; }
    }
}
