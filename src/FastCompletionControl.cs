/*
 * Adds to the filter control a text searcher whose snapshot text serves as the filter.
 * TryFastComplete calls the callback at once when the current filter has exactly one prefix match,
 * hard filtering is asked for, and the filter reaches the cursor character; otherwise it may clear
 * the categories and returns false.
 */
using System;
using ZalmeZa.Editor.Coordinates;

public class FastCompletionControl : CompletionFilterControl
{
	public readonly ITextSearcher Host;

	public FastCompletionControl(CompletionEngine provider, ITextSearcher host)
		: base(provider)
	{
		Host = host;
	}

	public override void Dispose()
	{
		base.Dispose();
		// Host is disposed after the base class raises Disposed.
		Host.Dispose();
	}

	public bool TryFastComplete(IAnchoredDocument document, SourceCoordinates cursor, bool hardFilter, FastCompletionCallback callback)
	{
		try
		{
			TextRange2 span;
			bool includeCursorChar;
			var filterText = EditorTextExtensions.ComputeCompletionFilter(document, cursor, out span, out includeCursorChar, Logger);
			Logger.Log($"Initial filter for ({span}): '{filterText}' ({filterText?.Length} characters)", ExportFlags.None);

			// The filter is recomputed from Host's snapshot, while filterText is only logged and
			// passed to the callback.
			var compiled = GetCurrentFilter();
			var result = compiled.Result;
			if (result.HasUniqueMatch && hardFilter && includeCursorChar)
				if (result.Selected.HasIndex)
					return callback(filterText, result.Selected.Index, span);

			// This mirrors the fallback search, so that the next search runs without the
			// categories that found nothing.
			if (compiled.ShouldReset)
				Options.Categories = 0;
		}
		catch (Exception ex)
		{
			Logger.LogException(ex, "while trying to perform fast completion", Availability.None);
		}

		return false;
	}

	public FilterResult GetCurrentFilter()
	{
		return ComputeFilter(Host.Snapshot().Text);
	}

	public delegate bool FastCompletionCallback(string filter, int index, TextRange2 span);
}
