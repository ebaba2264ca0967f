/*
 * Path helpers that work on strings and accept both slash styles, without touching the file
 * system. GetPathKind sorts a path into flags, and those flags drive Combine, GetSeparator,
 * IgnoreCase and IsAbsolute. GetRelativePath uses Normalize to resolve dot segments and
 * SplitSegments to find the longest common parent, then builds a ".." chain. SplitSegments keeps
 * each segment's leading separators, so joining the segments gives the path back; Normalize and
 * GetRelativePath both rely on this.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Static class containing some useful path functions.
/// </summary>
public static class PathUtility
{
    [Flags]
    public enum PathKind
    {
        None=0,
        ForwardSlash=1,
        Backslash=2,
        Rooted=4,
        Empty=8,
        UncPrefix=16,
        DriveRoot=32,
        RootRelative=64
    }

    [Flags]
    public enum RelativePathOptions
    {
		None=0,
        ReturnTargetIfUnrelated=1,
        NormalizeInputs=2
    }

    static private System.StringComparer comparer;
    /// <summary>
    /// Created by CreateComparer on first access and then cached; it is always ordinal and
    /// case-insensitive.
    /// </summary>
    public static System.StringComparer Comparer
    {
        get => comparer ?? (comparer = CreateComparer());
    }

    /// <summary>
    /// If either input is null or empty, the other is returned. A rooted sAppend replaces sBase
    /// entirely.
    /// </summary>
    public static string Combine(string sBase, string sAppend, Permissions ePerm = Permissions.ReadWrite)
    {
        if (string.IsNullOrEmpty(sBase)) return sAppend;
        if (string.IsNullOrEmpty(sAppend)) return sBase;

        PathKind eKindBase = GetPathKind(sBase);
        PathKind eKindAppend = GetPathKind(sAppend);

        // if the second path is "wholly qualified", use it
        PathKind eRooted = PathKind.Rooted;
        if ((eKindAppend & eRooted) == eRooted)
            return sAppend;

        // The union of both kinds is passed, so a slash style found in either path can decide the
        // separator.
        char cSep = GetSeparator(eKindBase|eKindAppend, ePerm);

        // Only the separators at the join are trimmed, so exactly one cSep sits between the parts
        // and the inner separators stay as they were.
        return sBase.TrimEnd('\\', '/') + cSep + sAppend.TrimStart('\\', '/');
    }

    /// <summary>
    /// When ePerm includes Execute, the path's own style wins, with backslash preferred if both
    /// occur. Otherwise Write gives the platform separator, Read gives a backslash, and anything
    /// else gives a forward slash.
    /// </summary>
    public static char GetSeparator(PathKind eKind, Permissions ePerm = Permissions.ReadWrite)
    {
        if ((ePerm & Permissions.Execute) == Permissions.Execute)
        {
            if ((eKind & PathKind.Backslash)== PathKind.Backslash)
                return '\\';
            if ((eKind & PathKind.ForwardSlash)== PathKind.ForwardSlash)
                return '/';
        }

        if ((ePerm & Permissions.Write) == Permissions.Write)
            return Path.DirectorySeparatorChar;
        if ((ePerm & Permissions.Read)== Permissions.Read)
            return '\\';

        return '/';
    }

    public static string CombineNormalized(string sBase, string sAppend)
    {
        return Normalize(Combine(sBase, sAppend));
    }

    public static string GetRelativePath(string sBase, string sTarget, RelativePathOptions eOptions = RelativePathOptions.ReturnTargetIfUnrelated, Permissions ePerm = Permissions.ReadWrite)
    {
        sBase = sBase?.TrimEnd('\\', '/');
        sTarget = sTarget?.TrimEnd('\\', '/');
        try
        {
            // Trimming turned a drive root such as "C:\" into "C:", so the backslash is put back
            // here.
            if (sTarget.Length == 2 && sTarget.EndsWith(":"))
                sTarget = sTarget + "\\";

            PathKind eKind = GetPathKind(sTarget);
            // A target that is not rooted comes back as it is, apart from the trimmed trailing
            // separators.
            if ((eKind & PathKind.Rooted)!=PathKind.Rooted)
                return sTarget;

            if ((eOptions & RelativePathOptions.NormalizeInputs) == RelativePathOptions.NormalizeInputs)
            {
                sBase = FilePathHelper.GetShortPath(sBase);
                sTarget = FilePathHelper.GetShortPath(sTarget);
            }

            // resolve . and .. segments
            sBase = Normalize(sBase);
            sTarget = Normalize(sTarget);

			// find parent match, if any
			List<string> baseParts = SplitSegments(sBase);
			List<string> targetParts = SplitSegments(sTarget);

            bool bIgnoreCase = IgnoreCase(eKind, ePerm);
            int iMatch = 0;
            // iMatch ends as the number of equal leading segments.
            for (; iMatch < Math.Min(baseParts.Count, targetParts.Count); iMatch++)
            {
                if (string.Compare(baseParts[iMatch].Replace('\\', '/'), targetParts[iMatch].Replace('\\', '/'), bIgnoreCase) != 0)
                    break;
            }
            if (iMatch == 0)
            {
                // no parent, so subDir is relative by default
                if ((eOptions & RelativePathOptions.ReturnTargetIfUnrelated) != 0)
                    return sTarget;
                else
                    return null;
            }

            // start with the subPath, and move up to the matching granddaddy
            string sResult = "";
            char cSep = GetSeparator(eKind, ePerm);
            // Adds one ".." for each base segment below the common parent. Example, with a
            // backslash separator: base "C:\a\b" and target "C:\a\c\d" match 2 segments, giving
            // "\.." then "\..\c\d".
            for (int i = iMatch; i < baseParts.Count; i++)
            {
                sResult = sResult + cSep + "..";
            }

            for (int i = iMatch; i < targetParts.Count; i++)
			{
				// The target segments carry their own leading separator, so plain concatenation
				// rebuilds the rest of the path.
				sResult += targetParts[i];
			}
			// Removes the separator in front of the first "..", or in front of the first target
			// segment.
			sResult = sResult.TrimStart('/', '\\');

			// Equal paths leave nothing, which is reported as ".".
			if (sResult == "")
			{
               sResult = ".";
			}
			return sResult;
        }
        catch (Exception e)
        {
            throw new Exception("GetRelativePath('" + sBase + "', '" + sTarget + "') failed - " + e.Message, e);
        }
    }

    private static StringComparer CreateComparer()
    {
        return StringComparer.OrdinalIgnoreCase;
    }

    /// <summary>
    /// Absolute kinds (forward slash, UNC, drive) are always compared ignoring case. For other
    /// kinds, case counts only when ePerm includes Admin.
    /// </summary>
    private static Boolean IgnoreCase(PathKind eKind, Permissions ePerm)
    {
        if (IsAbsolute(eKind))
            return true;

        if ((ePerm & Permissions.Admin) != 0)
            return false;

        return true;
    }

    public static Boolean IsRooted(string sPath)
    {
        return ((GetPathKind(sPath) & PathKind.Rooted) == PathKind.Rooted);
    }

    /// <summary>
    /// Examples: "//srv/x" gives ForwardSlash | Rooted | UncPrefix; "C:" gives Rooted | DriveRoot;
    /// "C:foo" is not rooted; "/\x" counts as RootRelative because its first two characters differ.
    /// </summary>
    public static PathKind GetPathKind(string sPath)
    {
        if (string.IsNullOrEmpty(sPath))
            return PathKind.Empty;

        PathKind iRet = PathKind.None;
        if (sPath.IndexOf('/') >= 0)
            iRet |= PathKind.ForwardSlash;
        if (sPath.IndexOf('\\') >= 0)
            iRet |= PathKind.Backslash;

        if (sPath[0] == '/' || sPath[0] == '\\')
        {
            if (sPath.Length >= 2 && sPath[1] == sPath[0])
                iRet |= PathKind.Rooted | PathKind.UncPrefix; // '//' unc
            else
                iRet |= PathKind.Rooted | PathKind.RootRelative; // '/' relative
        }
        if (sPath.Length >= 2 && char.IsLetter(sPath[0]) && sPath[1] == ':')
        {
            if (sPath.Length == 2)
                iRet |= PathKind.Rooted | PathKind.DriveRoot; // C:
            else if (sPath[2] == '/' || sPath[2] == '\\')
                iRet |= PathKind.Rooted | PathKind.DriveRoot; // C:/ C:\
        }
        return iRet;
    }

    // returns true if the path contains a forward slash, is UNC, or starts with a windows drive (eg. // or C:\)
    public static Boolean IsAbsolute(string sPath)
    {
        return (IsAbsolute(GetPathKind(sPath)));
    }

    // returns true if the path contains a forward slash, is UNC, or starts with a windows drive (eg. // or C:\)
    public static Boolean IsAbsolute(PathKind eKind)
    {
        return ((eKind & (PathKind.ForwardSlash|PathKind.UncPrefix|PathKind.DriveRoot))!=0);
    }

    // breaks a path into levels
    public static List<string> SplitSegments(string sPath)
    {
        int iPos = 0;
        List<string> parts = new List<string>();
        while (iPos < sPath.Length)
        {
           // skip over all of the leading dividers
            int iStart = iPos;
            for (; iStart < sPath.Length && (sPath[iStart] == '/' || sPath[iStart] == '\\'); iStart++) ;

            int iNext = sPath.IndexOfAny(new char[] { '\\', '/' }, iStart);
            int iSegEnd = (iNext == -1) ? sPath.Length : iNext;
            parts.Add(sPath.Substring(iPos, iSegEnd-iPos));
            iPos = iSegEnd;
        }
        return parts;
    }

    // interpret the parent folder (..) and, well, dot directories (.) in paths
    public static string Normalize(string sPath)
    {
        // With no dot present, the path is returned unchanged; separators are not cleaned up
        // either.
        if (string.IsNullOrEmpty(sPath) || sPath.IndexOf('.') == -1)
            return sPath; // common case

        List<string> parts = SplitSegments(sPath);

        // Example: "a/b/../c" splits into "a", "/b", "/..", "/c"; the ".." removes itself and
        // "/b", leaving "a/c". A ".." at the start, or one after another "..", is kept.
        for (int i=0; i<parts.Count; i++)
        {
            string sName = parts[i].TrimStart('\\', '/'); 
            if (sName == ".")
                parts.RemoveAt(i--);
            else if (sName == ".." && i > 0 && parts[i - 1].TrimStart('\\', '/') != "..")
            {
                // For "a/../b", the remaining "/b" loses its separator, so the result stays
                // relative as "b".
                bool bFirstUnrooted = (i == 1 && parts[0].TrimStart('\\', '/') == parts[0]);
                parts.RemoveRange(i - 1, 2);
                if (bFirstUnrooted && parts.Count > 0)
                    parts[0] = parts[0].TrimStart('\\', '/');
                // Steps back so that the loop's i++ re-examines the segment that moved into
                // position i-1.
                i -= 2;
            }
        }
        // Joined with no separator, because each segment already carries its own.
        return string.Join("", parts.ToArray());
    }

    private static Boolean HasAny(this PathKind e1, PathUtility.PathKind e2)
   {
        return ((e1 & e2) != 0);
    }

    private static Boolean HasAny(this Permissions e1, Permissions e2)
    {
        return ((e1 & e2) != 0);
    }

    /// <summary>
    /// Both paths use forward slashes and get a trailing slash, so "/a/bc" is not under "/a/b",
    /// while "/a/b" counts as under itself. Because sPath then always contains '/', IgnoreCase
    /// returns true and the comparison ignores case.
    /// </summary>
    public static bool IsSubPathOf(string sPath, string sBase, Permissions ePerm)
    {
        if (sBase == null || sPath == null)
            return false;
        // normalize: all paths
        // (Note: these paths will still keep their ':' if present. This is not software-wide "normalization". Only for this purpose.)
        sPath = sPath.Replace('\\', '/');
        sBase = sBase.Replace('\\', '/');
        if (!sPath.EndsWith("/"))
            sPath += "/";
        if (!sBase.EndsWith("/"))
            sBase += "/";
        return sPath.StartsWith(sBase, IgnoreCase(GetPathKind(sPath), ePerm) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether case counts is decided from the first path alone. The common prefix is cut back to
    /// before its last separator, so a prefix of "/a/b" gives "/a". Returns null for an empty
    /// sequence or a prefix with no separator.
    /// </summary>
    public static string GetCommonDirectory(IEnumerable<string> paths, Permissions ePerm = Permissions.ReadWrite)
    {
        string sFirst = paths.FirstOrDefault();
        if (sFirst == null)
            return null;
        bool bIgnoreCase = PathUtility.IgnoreCase(PathUtility.GetPathKind(sFirst), ePerm);
        string sPrefix = StringTools.CommonPrefixOfAll(paths, bIgnoreCase);
        if (!string.IsNullOrEmpty(sPrefix))
        {
            int iEnd = sPrefix.LastIndexOfAny(new char[] { '/', '\\' });
            if (iEnd != -1)
                return sPrefix.Substring(0, iEnd);
        }
        return null;
    }

    /// <summary>
    /// Returns the whole input when it has no separator, and null when it ends with one.
    /// </summary>
    public static string GetFileName(string sRel)
    {
        if (sRel == null)
            return null;
        int iSl = sRel.LastIndexOfAny(new char[] { '/', '\\' });
        if (iSl < 0)
            return sRel;
        if (iSl == sRel.Length - 1)
            return null;
        return sRel.Substring(iSl + 1);
    }

    /// <summary>
    /// The extension includes its dot, so "dir/file.tar.gz" gives ".gz". Without a dot, the result
    /// is "".
    /// </summary>
    public static string GetExtension(string sPFN)
    {
        string sFNE = GetFileName(sPFN);
        int iLastDot = (sFNE?.LastIndexOf('.')).GetValueOrDefault(-1);
        if (iLastDot == -1)
            return "";
        string sExt = sFNE.Substring(iLastDot);
        if (sExt.IndexOfAny(new char[] { '\\', '/' }) != -1)
            return "";
        return sExt;
    }

    /// <summary>
    /// Cuts at the last dot: "a.tar.gz" gives "a.tar".
    /// </summary>
    public static string GetFileNameWithoutExtension(string sPFN)
    {
        string sFN = GetFileName(sPFN);
        if (sFN != null)
        {
            int iDot = sFN.LastIndexOf('.');
            if (iDot != -1)
                sFN = sFN.Substring(0, iDot);
        }
        return sFN;
    }

    /// <summary>
    /// Cuts at the first dot: "a.tar.gz" gives "a".
    /// </summary>
    public static string GetBaseName(string sPFN)
    {
        string sFN = GetFileName(sPFN);
        if (sFN != null)
        {
            int iDot = sFN.IndexOf('.');
            if (iDot != -1)
                sFN = sFN.Substring(0, iDot);
        }
        return sFN;
    }
}
