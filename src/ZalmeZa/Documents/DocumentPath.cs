using System;

namespace ZalmeZa.Documents
{
    /// <summary>
    /// Identifies a document: a full path on a target machine. <see cref="TargetID"/> is null for the local machine,
    /// the ID of a remote target, or a pseudo-target such as "virtual:name" (see VirtualPaths). <c>default(DocumentPath)</c> is "no document".
    /// Local paths compare case-insensitively (Windows), others case-sensitively, unless the case sensitivity is given.
    /// </summary>
    public struct DocumentPath : IEquatable<DocumentPath>
    {
        public readonly string FullPath;
        public readonly string TargetID;
        private readonly bool? _CaseSensitive;

        public DocumentPath(string path)
            : this(path, null, null)
        {
        }

        public DocumentPath(string path, string targetId)
            : this(path, targetId, null)
        {
        }

        public DocumentPath(string path, string targetId, bool? caseSensitive)
        {
            FullPath = path;
            TargetID = targetId;
            _CaseSensitive = caseSensitive;
        }

        public bool IsValid => FullPath != null;

        public bool IsCaseSensitive => _CaseSensitive ?? (TargetID != null);

        /// <summary>The last component of the path (after the last '/' or '\').</summary>
        public string FileName
        {
            get
            {
                if (FullPath == null)
                    return null;
                return FullPath.Substring(FullPath.LastIndexOfAny(Separators) + 1);
            }
        }

        static readonly char[] Separators = { '/', '\\' };

        StringComparison Comparison => IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        public bool Equals(DocumentPath other)
        {
            return string.Equals(TargetID, other.TargetID, StringComparison.Ordinal)
                && IsCaseSensitive == other.IsCaseSensitive
                && string.Equals(FullPath, other.FullPath, Comparison);
        }

        public override bool Equals(object obj) => obj is DocumentPath other && Equals(other);

        public override int GetHashCode()
        {
            int pathHash = FullPath == null ? 0 : (IsCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase).GetHashCode(FullPath);
            return pathHash ^ (TargetID?.GetHashCode() ?? 0);
        }

        public static bool operator ==(DocumentPath left, DocumentPath right) => left.Equals(right);
        public static bool operator !=(DocumentPath left, DocumentPath right) => !left.Equals(right);

        public override string ToString() => TargetID == null ? FullPath : $"{TargetID}:{FullPath}";
    }
}
