using System;
using System.Collections.Generic;
using System.IO;

public static class PathExtensions
{
	/// <summary>
	/// Builds full paths by walking Root links upward. ToPathString recurses to join names with the
	/// slash, and GetPathSegments collects the non-null names in root-first order.
	/// </summary>
	public static string ToPathString(this IPathHolder path, char slash = '/')
	{
		var parentPath = path.Root?.ToPathString(slash);
		// With root "a" and child "b", this gives "a/b"; a parent with an empty path adds no
		// leading slash.
		return !string.IsNullOrEmpty(parentPath) ? $"{parentPath}{slash}{path.Path}" : path.Path;
	}
	public static string[] GetPathSegments(this IPathHolder path)
	{
		var list = new List<string>();
		while (path != null)
		{
			if (path.Path != null)
				list.Add(path.Path);
			path = path.Root;
		}

		list.Reverse();
		return list.ToArray();
	}
}
