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

        bool IsWindowsStyle => FullPath != null && (FullPath.IndexOf('\\') >= 0 || (FullPath.Length >= 2 && FullPath[1] == ':'));

        static bool IsRooted(string path) => path.Length > 0 && (path[0] == '/' || path[0] == '\\' || (path.Length >= 2 && path[1] == ':'));

        /// <summary>
        /// The directory containing this path (same target), or an invalid path for a root ("/", "C:\\") or a bare name.
        /// </summary>
        public DocumentPath Parent()
        {
            if (FullPath == null)
                return default(DocumentPath);
            string path = FullPath.TrimEnd(Separators);
            int index = path.LastIndexOfAny(Separators);
            if (index < 0 || path.Length == 0 || (path.Length == 2 && path[1] == ':'))
                return default(DocumentPath);
            string parent = path.Substring(0, index);
            if (parent.Length == 0 || (parent.Length == 2 && parent[1] == ':'))
                parent = path.Substring(0, index + 1);
            return new DocumentPath(parent, TargetID, _CaseSensitive);
        }

        /// <summary>
        /// Appends a relative path (e.g. typed after "cd") with the separator style of this path; a rooted one replaces it.
        /// ".." and "." are left for the target to normalize.
        /// </summary>
        public DocumentPath CombineWithComponent(string component)
        {
            if (string.IsNullOrEmpty(component))
                return this;
            if (FullPath == null || IsRooted(component))
                return new DocumentPath(component, TargetID, _CaseSensitive);
            char separator = IsWindowsStyle ? '\\' : '/';
            string basePath = FullPath.EndsWith("/") || FullPath.EndsWith("\\") ? FullPath : FullPath + separator;
            return new DocumentPath(basePath + component, TargetID, _CaseSensitive);
        }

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

        /// <summary>The path itself (callers put it into command lines and PATH).</summary>
        public override string ToString() => FullPath;
    }
}
