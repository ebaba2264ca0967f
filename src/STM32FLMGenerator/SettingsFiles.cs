/*
 * Represents a path stored relative to a SourcePath root, using '/' separators for POSIX roots and
 * '\' otherwise. The constructor strips a leading "./", turns absolute input into a root-relative
 * path and normalizes the separators. FullPath resolves the path through the root, and the other
 * members derive sibling, child or re-rooted paths from it, compare paths, split segments and test
 * extensions. Equality and hashing use only the root and the relative path.
 */
using System;
using System.Collections.Generic;

public class RootedPath
{
	public readonly SourcePath Root;
	public readonly string Path;
	string[] _PathElements;

	public bool IsWithin(SourcePath root)
	{
		if (root == null)
			return false;
		string rootPath = root.RootPath.Replace('\\', '/');
		// Both sides are compared in forward-slash form, and a match must end at a segment
		// boundary. For example, "/a/bc" is not within "/a/b", but "/a/b/c" is.
		if (NormalizedFullPath == rootPath || NormalizedFullPath.StartsWith(rootPath + "/"))
			return true;
		return false;
	}

	public string NormalizedPath { get { return Path?.Replace('\\', '/'); } }

	public string NormalizedFullPath { get { return FullPath?.Replace('\\', '/'); } }

	public string FullPath { get { return Root.ResolvePath(Path); } }

	public string FileName { get { return PathHelper.GetFileName(Path); } }

	public RootedPath(SourcePath root, string path)
	{
		Root = root ?? throw new ArgumentException("Root path cannot be null");
		// Only one leading "./" is removed. For example, "./src/main.c" becomes "src/main.c", and
		// then "src\main.c" under a Windows root. A null path becomes "".
		if (path?.StartsWith("./") == true)
			path = path.Substring(2);

		Path = path ?? "";
		if (Path != "")
		{
			if (Root.IsPosix)
			{
				if (!PathHelper.IsRelativePath(path))
					Path = PathHelper.GetRelativePath(Root.RootPath, path, true);
				Path = Path.Replace('\\', '/');
			}
			else
			{
				if (FilePathHelper.IsRooted(path))
					Path = FilePathHelper.ComputeRelativePath(Root.RootPath, path, false);
				Path = Path.Replace('/', '\\');
			}
		}
	}

	public RootedPath RelativeTo(SourcePath container)
	{
		if (container == null || container.Equals(Root))
			return this;
		string fullPath = FullPath;
		// Fast path: when the full path starts with the container root followed by a separator,
		// the prefix is simply cut off. For example, root "/w" and full path "/w/a/b" give
		// GetChild("a/b").
		if (fullPath.StartsWith(container.RootPath) && fullPath.Length > container.RootPath.Length)
		{
			if (fullPath[container.RootPath.Length] == '\\' || fullPath[container.RootPath.Length] == '/')
				return container.GetChild(fullPath.Substring(container.RootPath.Length + 1));
		}

		if (container.IsPosix)
			return container.GetChild(PathHelper.GetRelativePath(container.RootPath, fullPath, true));
		else
			return container.GetChild(FilePathHelper.ComputeRelativePath(container.RootPath, fullPath, false));

	}

	public override string ToString()
	{
		return FullPath;
	}

	public override bool Equals(object obj)
	{
		return obj is RootedPath other && EqualityComparer<SourcePath>.Default.Equals(Root, other.Root) && Path == other.Path;
	}
	public override int GetHashCode()
	{
		// Combines the root and path hashes, so paths that compare equal also hash equal.
		int hash = -1082885109;
		hash = hash * -1521134295 + EqualityComparer<SourcePath>.Default.GetHashCode(Root);
		hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Path);
		return hash;
	}

	public RootedPath SiblingPath(string newLastComponent)
	{
		// Everything up to and including the last separator is kept. For example, "src/a.c" with
		// "b.h" gives "src/b.h", and a path with no separator is replaced by the new name alone.
		int i = Path.LastIndexOfAny(new[] { '\\', '/' });
		if (i == -1)
			return new RootedPath(Root, newLastComponent);
		return new RootedPath(Root, Path.Substring(0, i + 1) + newLastComponent);
	}
	
	public RootedPath FromRoot(string child)
	{
		return Root.GetChild(child);
	}


	public bool IsSamePathAs(string fileName)
	{
		// This is a case-sensitive string comparison. On POSIX roots only dot segments are
		// collapsed. Otherwise GetFullPath resolves a relative fileName against the process's
		// current directory.
		if (Root.IsPosix)
			return PathHelper.CollapseDotSegments(FullPath) == PathHelper.CollapseDotSegments(fileName);
		return System.IO.Path.GetFullPath(FullPath) == System.IO.Path.GetFullPath(fileName);
	}
	public RootedPath Combine(string nestedToken)
	{
		// An empty path or "." means the root itself, so the token alone becomes the new relative
		// path.
		if (string.IsNullOrEmpty(Path) || Path == ".")
			return new RootedPath(Root, nestedToken);
		string token;
		if (Root.IsPosix)
			token = PathHelper.CollapseDotSegments(PathHelper.CombinePath(Path, nestedToken));
		else
			token = System.IO.Path.Combine(Path, nestedToken);
		return new RootedPath(Root, token);
	}
	public string[] GetSegments()
	{
		// Cached on the first call, which is valid because Path is readonly. Empty pieces are
		// dropped, so "a//b" gives ["a", "b"].
		if (_PathElements == null)
			_PathElements = (Path ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
		return _PathElements;
	}
	public bool HasExtension(string value, bool ignoreCase = true)
	{
		var f = FileName;
		// The extension includes its dot, so ".c" matches "x.C" when ignoreCase is true. A name
		// with no dot matches only null, "" or ".".
		var i = f.LastIndexOf('.');
		if (i == -1)
			return value == "." || string.IsNullOrEmpty(value);
		var ext = f.Substring(i);
		return ignoreCase ? StringComparer.InvariantCultureIgnoreCase.Compare(ext, value) == 0 : StringComparer.InvariantCulture.Compare(ext, value) == 0;

	}
	public SourcePath AsRoot()
	{
		return new SourcePath(FullPath, Root.IsPosix ? Alignment.Posix : Alignment.Windows);
	}
}
