// Pending (H2 owns ZalmeZa.Documents.DocumentPath): only what FileLocation2, ParserPipeline and MessageMatching use.
using System;
using System.IO;

namespace ZalmeZa.Documents
{
    public struct DocumentPath : IEquatable<DocumentPath>
    {
        public readonly string FullPath;

        public DocumentPath(string path)
        {
            FullPath = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
        }

        public bool IsValid => FullPath != null;
        public string FileName => FullPath == null ? null : Path.GetFileName(FullPath);

        public bool Equals(DocumentPath other) => string.Equals(FullPath, other.FullPath, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is DocumentPath other && Equals(other);
        public override int GetHashCode() => FullPath == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(FullPath);
        public override string ToString() => FullPath ?? "";
    }
}
