using System.Collections.Generic;
using System.Linq;

static class LineSkipExtensions
{
	public static IEnumerable<IProjectNode> SkipWhileHidden(this System.Collections.Generic.IEnumerable<IProjectNode> lines, bool skipVirtualLines = true)
	{
		if (!skipVirtualLines)
			return lines;
		// Drops only the leading run of lines flagged Two. Later flagged lines are kept.
		return lines.SkipWhile(l => (l.Kind & ItemFlags.Two) != 0);
	}
}
