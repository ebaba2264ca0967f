/*
 * Collapses each maximal run of consecutive matching items into a single item built by the
 * transform, keeping the other items in order. For example, [a, e, e, b] with e matching becomes
 * [a, T([e, e]), b]. When nothing matches, the input array itself is returned.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

public static class RunReplacer
{
	public delegate T RunTransform<T>(T[] original) where T : class, ISyntaxItem;
	public static T[] ReplaceMatchingRuns<T>(this T[] previousVersions, Func<T, bool> isEmptyLinesElement, RunTransform<T> splitDelegate) where T : class, ISyntaxItem
	{
		if (!previousVersions.Any(isEmptyLinesElement))
			return previousVersions;
		var result     = new List<T>();
		// int.MaxValue marks that no run is open.
		int startIndex = int.MaxValue;
		for (int i = 0; i < previousVersions.Length; i++)
		{
			if (isEmptyLinesElement(previousVersions[i]))
			{
				if (startIndex == int.MaxValue)
					startIndex = i;
				continue;
			}
			// This holds only when a run is open, which then ends just before i.
			if (startIndex < i)
			{
				var newResolver = splitDelegate(previousVersions.Slice(startIndex, i - startIndex));
				result.Add(newResolver);
			}
			result.Add(previousVersions[i]);
			startIndex = int.MaxValue;
		}
		// A run that reaches the end of the array is flushed here.
		if (startIndex < previousVersions.Length)
		{
			var newResolver = splitDelegate(previousVersions.Slice(startIndex, previousVersions.Length - startIndex));
			result.Add(newResolver);
		}
		return result.ToArray();
	}
}
