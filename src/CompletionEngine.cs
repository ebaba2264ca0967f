/*
 * Searches and ranks the child descriptors of an ITreeNode against typed text. SearchCompletions
 * first asks PreSort for an order of child indices, which can group bold entries first and group
 * entries by how far their Count is from Source.Depth. It then gives each caption a MatchType,
 * where a lower value ranks better, and skips entries by accessibility, leading underscores and
 * category weight. Among equally good matches it selects the first one met. SearchWithFallback
 * repeats a category-filtered search without categories when it finds nothing, and ResolveEntry
 * turns a descriptor into an IFileLocation that the optional Filter visitor can adjust.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class CompletionEngine
{
	/// <summary>
	/// Every index stored in a MatchResult or produced by PreSort is a position in Source.Children.
	/// </summary>
	public readonly ITreeNode Source;
	public readonly ILogger Logger;
	public readonly IDrawVisitor Filter;

	public IDescriptor[] Entries
	{
		get { return Source.Children; }
	}

	public CompletionEngine(ITreeNode source, IDrawVisitor filter = null, ILogger logger = null)
	{
		Filter = filter;
		Source = source;
		// Logger is never null after construction, so later calls on it need no null check.
		Logger = logger ?? new NullLogger();
	}

	public CompletionEngine(CompletionServices services)
		: this(services.Source, services.Filter, services.Logger)
	{
	}

	/// <summary>
	/// Returns null for a null entry. Otherwise it resolves the entry, and when Filter is set,
	/// Filter may replace the location through the ref parameter before it is returned.
	/// </summary>
	public IFileLocation ResolveEntry(IDescriptor entry, RenderOptions4 options = RenderOptions4.None)
	{
		if (entry == null)
			return null;
		IFileLocation location = entry.Resolve(new DocumentationRequest(options));
		Filter?.Visit(ref location, entry, options);
		return location;
	}

	public IFileLocation GetEntryAt(int index, RenderOptions4 options = RenderOptions4.None)
	{
		// The descriptor from TryGet goes through ResolveEntry, which returns null when that
		// descriptor is null.
		return ResolveEntry(Source.Children.TryGet(index), options);
	}

	/// <summary>
	/// Joins the lists in argument order and sizes the capacity to the summed counts first, so
	/// AddRange never has to grow the list.
	/// </summary>
	static List<T> Concat<T>(params List<T>[] lists)
	{
		int total = 0;
		foreach (List<T> list in lists)
			total += list.Count;
		List<T> result = new List<T> { Capacity = total };
		foreach (List<T> list in lists)
			result.AddRange(list);
		return result;
	}

	int GetDepth(int index)
	{
		// PreSort uses the descriptor's Count as its depth and subtracts it from Source.Depth to
		// pick a bucket.
		return Source.Children[index].Count;
	}

	bool IsBold(int index)
	{
		return (Source.Children[index].RenderFlags & RenderFlags.Bold) != 0;
	}

	bool IsItalic(int index)
	{
		return (Source.Children[index].RenderFlags & RenderFlags.Italic) != 0;
	}

	int GetLeadingUnderscores(int index)
	{
		IDescriptor entry = Source.Children[index];
		// An entry that implements ITimeoutSettings and returns a value from ReadTimeout supplies
		// the count itself; every other entry falls back to counting the leading underscores in
		// its caption.
		int? value = (entry as ITimeoutSettings)?.ReadTimeout();
		if (!value.HasValue)
			return UnderscorePrefixComparer.CountLeadingUnderscores(entry.Caption);
		return value.Value;
	}

	/// <summary>
	/// Returns child indices in presentation order. Each bucket keeps ascending index order,
	/// because every loop appends i in increasing order. Any exception is logged and yields the
	/// plain order 0..count-1.
	/// </summary>
	IEnumerable<int> PreSort(bool nonInheritedFirst, bool compatibleFirst)
	{
		int count = Source.Children.Length;
		int depth = Source.Depth;
		try
		{
			if (nonInheritedFirst && compatibleFirst)
			{
				// Bold entries fill the first half of the buckets and non-bold entries the second,
				// and each half is ordered by distance from Source.Depth. Example: with Depth 2
				// there are 6 buckets; a non-bold item with Count 1 lands in 2-1+3 = 4. Count must
				// lie in 0..Depth, or the index falls out of range and the catch returns unsorted
				// order.
				List<int>[] buckets = new List<int>[(depth + 1) * 2];
				for (int i = 0; i < buckets.Length; i++)
					buckets[i] = new List<int> { Capacity = count };
				for (int i = 0; i < count; i++)
				{
					int bucket = depth - GetDepth(i);
					if (!IsBold(i))
						bucket += buckets.Length / 2;
					buckets[bucket].Add(i);
				}
				return Concat(buckets);
			}

			if (nonInheritedFirst)
			{
				// Bold entries come before the rest, and each list keeps the original index order.
				List<int> bold = new List<int> { Capacity = count };
				List<int> regular = new List<int> { Capacity = count };
				for (int i = 0; i < count; i++)
				{
					if (!IsBold(i))
						regular.Add(i);
					else
						bold.Add(i);
				}
				return Concat(bold, regular);
			}

			if (compatibleFirst)
			{
				// There is one bucket per depth distance, so entries whose Count equals
				// Source.Depth come first.
				List<int>[] buckets = new List<int>[depth + 1];
				for (int i = 0; i < buckets.Length; i++)
					buckets[i] = new List<int> { Capacity = count };
				for (int i = 0; i < count; i++)
				{
					int bucket = depth - GetDepth(i);
					buckets[bucket].Add(i);
				}
				return Concat(buckets);
			}

			return Enumerable.Range(0, count);
		}
		catch (Exception ex)
		{
			Logger.LogException(ex, "while trying to pre-sort suggestion list indicies", Availability.None);
			return Enumerable.Range(0, count);
		}
	}

	public CompletionResult SearchCompletions(string filter, CompletionOptions options)
	{
		if (filter == null)
			filter = "";

		// Entries with more leading underscores than the filter are hidden only when the source
		// has children and either RequireMatch is off or the filter is empty.
		bool limitUnderscores = Source.HasChildren && (!options.RequireMatch || filter == "");
		int selectedIndex = -1;
		uint categoryMask = 0;
		int prefixMatchCount = 0;
		IUnitInfo parent = Source.Parent;
		// Entries whose Weight is 0 take the parent's Code instead, or 0 when there is no parent.
		uint defaultWeight = parent == null ? 0u : parent.Code;

		// In an expanded source, spaces are stripped from the filter before matching.
		if (Source.IsExpanded && filter.IndexOf(' ') != -1)
			filter = filter.Replace(" ", "");

		try
		{
			using (Logger.OpenActivity("Searching completion set for \"" + filter + "\"", -1, SerializeOptions.None))
			{
				int total = Source.Children.Length;
				int underscores = UnderscorePrefixComparer.CountLeadingUnderscores(filter);
				List<MatchResult> matches = new List<MatchResult> { Capacity = total };
				MatchType bestMatch = MatchType.None;
				// A '\0' value marks an empty filter, and that branch gives every entry it keeps
				// MatchType.Best.
				char firstChar = string.IsNullOrEmpty(filter) ? '\0' : char.ToLower(filter[0]);

				foreach (int index in PreSort(options.NonInheritedFirst, options.CompatibleFirst))
				{
					if (options.HideInaccessible && IsItalic(index))
						continue;

					MatchType match;
					if (firstChar == 0)
					{
						match = MatchType.Best;
						if (limitUnderscores && GetLeadingUnderscores(index) > underscores)
							continue;
					}
					else
					{
						string caption = Source.Children[index].Caption;
						// Entries with empty captions are dropped here too, which keeps caption[0]
						// below in range.
						if (limitUnderscores && UnderscorePrefixComparer.CountLeadingUnderscores(caption) > underscores || string.IsNullOrEmpty(caption))
							continue;

						// A one-character filter is matched by searching for the exact character
						// first, and then, for letters only, for its opposite case. Example: "g"
						// against "GetName" finds no 'g' but finds 'G' at 0, giving
						// CaseInsensitivePrefix.
						if (filter.Length == 1)
						{
							int pos = caption.IndexOf(filter[0]);
							if (pos != -1)
								match = pos == 0 ? MatchType.CaseSensitivePrefix : MatchType.CaseSensitiveSubstring;
							else if (char.IsLetter(filter[0]))
							{
								char otherCase = char.IsLower(filter[0]) ? char.ToUpper(filter[0]) : char.ToLower(filter[0]);
								int otherPos = caption.IndexOf(otherCase);
								if (otherPos != -1)
									match = otherPos == 0 ? MatchType.CaseInsensitivePrefix : MatchType.CaseInsensitiveSubstring;
								else
									match = MatchType.None;
							}
							else
								match = MatchType.None;

							if (options.RequireMatch && match == MatchType.None)
								continue;
						}
						else
						{
							// The case-sensitive search runs only after the ignore-case search
							// succeeds, and it chooses between the sensitive and insensitive
							// kinds.
							int ciPos = caption.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase);
							if (ciPos != -1)
							{
								int csPos = caption.IndexOf(filter, StringComparison.InvariantCulture);
								if (csPos != -1)
									match = csPos == 0 ? MatchType.CaseSensitivePrefix : MatchType.CaseSensitiveSubstring;
								else
									match = ciPos == 0 ? MatchType.CaseInsensitivePrefix : MatchType.CaseInsensitiveSubstring;
							}
							else if (char.ToLower(caption[0]) == firstChar)
							{
								// A scatter match needs the caption to start with the filter's
								// first letter, ignoring case, and each later filter character to
								// appear after the previous one found. Example: "gnm" against
								// "GetName" finds 'n' at 3 and then 'm' at 5.
								bool found = true;
								int pos = 0;
								for (int i = 1; i < filter.Length; i++)
								{
									pos = caption.IndexOf(new string(filter[i], 1), pos + 1, StringComparison.InvariantCultureIgnoreCase);
									if (pos == -1)
									{
										found = false;
										break;
									}
								}

								if (found)
								{
									// The match counts as case-sensitive only if the first
									// character and every later character also match exactly in
									// order. For "gnm" on "GetName", 'g' differs from 'G', so the
									// result stays CaseInsensitiveScatter.
									bool caseSensitive = false;
									if (filter[0] == caption[0])
									{
										caseSensitive = true;
										int csPos = 0;
										for (int i = 1; i < filter.Length; i++)
										{
											csPos = caption.IndexOf(filter[i], csPos + 1);
											if (csPos == -1)
											{
												caseSensitive = false;
												break;
											}
										}
									}
									match = caseSensitive ? MatchType.CaseSensitiveScatter : MatchType.CaseInsensitiveScatter;
								}
								else
									match = MatchType.None;
							}
							else
								match = MatchType.None;

							if (options.RequireMatch && match == MatchType.None)
								continue;
						}

						// A case-sensitive prefix as long as the caption equals the whole caption,
						// so it is promoted to Best.
						if (match == MatchType.CaseSensitivePrefix && caption.Length == filter.Length)
							match = MatchType.Best;
					}

					// This counts Best and both prefix kinds. It runs before the category test, so
					// entries later excluded by category are still counted.
					if (match <= MatchType.CaseInsensitivePrefix)
						prefixMatchCount++;

					uint weight = Source.Children[index].Weight;
					if (weight == 0)
						weight = defaultWeight;
					// The mask collects the weights of every entry that reaches this point,
					// including entries outside the requested categories. SearchWithFallback and
					// the category buttons read it.
					categoryMask |= weight;

					// A Categories value of 0 or of all bits set means no category filtering.
					if (options.Categories == 0 || options.Categories == uint.MaxValue || (options.Categories & weight) != 0)
					{
						// Because the test is strictly less-than, the earliest entry in PreSort
						// order wins a tie. selectedIndex is a position in matches, not a child
						// index.
						if (match < bestMatch)
						{
							bestMatch = match;
							selectedIndex = matches.Count;
						}
						matches.Add(new MatchResult(index, match));
					}
				}

				Logger.Log(string.Format("Found {0} items matching {1} out of {2}, main index = {3}", matches.Count, filter, total, selectedIndex), ExportFlags.None);
				// A unique match means exactly one prefix-or-better hit. IsPrefix needs a
				// non-empty filter and a best match that is a prefix or better.
				return new CompletionResult(filter, options, matches, selectedIndex, prefixMatchCount == 1, filter != "" && bestMatch <= MatchType.CaseInsensitivePrefix, categoryMask);
			}
		}
		catch (Exception ex)
		{
			Logger.LogException(ex, "while trying to search within a completion list", Availability.None);
			// On failure, every child is returned as unranked with no selection.
			return new CompletionResult(filter, options, Enumerable.Range(0, Source.Children.Length).Select(i => new MatchResult(i, MatchType.None)).ToList(), -1, false, false, 0);
		}
	}

	/// <summary>
	/// Searches again with Categories cleared only when the first search returned no items, was
	/// category-filtered, and met at least one weighted entry. options is a struct copy, so the
	/// caller's value is unchanged.
	/// </summary>
	public CompletionResult SearchWithFallback(string filter, CompletionOptions options)
	{
		CompletionResult result = SearchCompletions(filter, options);
		if (result.Items.IsNullOrEmpty())
		{
			if (result.Options.IsFiltered && result.CategoryMask != 0)
			{
				options.Categories = 0;
				result = SearchCompletions(filter, options);
			}
		}
		return result;
	}

	/// <summary>
	/// Pairs a position in Source.Children with its match kind. HasIndex is false for the -1 used
	/// to mean no selection.
	/// </summary>
	public struct MatchResult
	{
		public readonly int Index;
		public readonly MatchType Kind;

		public MatchResult(int index, MatchType kind)
		{
			Index = index;
			Kind = kind;
		}

		public bool HasIndex
		{
			get { return Index >= 0; }
		}
	}

	public struct CompletionOptions
	{
		public bool RequireMatch;
		public bool HideInaccessible;
		public bool NonInheritedFirst;
		public bool CompatibleFirst;
		public uint Categories;

		public CompletionOptions(bool requireMatch, bool hideInaccessible, bool nonInheritedFirst, bool compatibleFirst, uint categories)
		{
			RequireMatch = requireMatch;
			HideInaccessible = hideInaccessible;
			NonInheritedFirst = nonInheritedFirst;
			CompatibleFirst = compatibleFirst;
			Categories = categories;
		}

		/// <summary>
		/// Mirrors the test in SearchCompletions, where 0 and uint.MaxValue both leave every
		/// category shown.
		/// </summary>
		public bool IsFiltered
		{
			get { return Categories != 0 && Categories != uint.MaxValue; }
		}

		/// <summary>
		/// The default requires a match, shows all categories and applies no reordering.
		/// </summary>
		public static readonly CompletionOptions Default = new CompletionOptions(true, false, false, false, uint.MaxValue);
	}

	public struct CompletionResult
	{
		public readonly string FilterText;
		public readonly CompletionOptions Options;
		public readonly List<MatchResult> Items;
		public readonly MatchResult Selected;
		public readonly bool HasUniqueMatch;
		public readonly bool IsPrefix;
		public readonly uint CategoryMask;
		public readonly int SelectedIndex;

		public CompletionResult(string filterText, CompletionOptions options, List<MatchResult> items, int selectedIndex, bool hasUniqueMatch, bool isPrefix, uint categoryMask)
		{
			FilterText = filterText;
			Options = options;
			Items = items;
			HasUniqueMatch = hasUniqueMatch;
			IsPrefix = isPrefix;
			CategoryMask = categoryMask;
			// An out-of-range selection clears Selected, SelectedIndex, HasUniqueMatch and
			// IsPrefix together, so a result with no selection never reports a unique or prefix
			// match.
			if (Items == null || selectedIndex < 0 || selectedIndex >= Items.Count)
			{
				Selected = new MatchResult(-1, MatchType.None);
				HasUniqueMatch = IsPrefix = false;
				SelectedIndex = -1;
			}
			else
			{
				Selected = Items[selectedIndex];
				SelectedIndex = selectedIndex;
			}
		}

		public int Count
		{
			get { return Items?.Count ?? 0; }
		}
	}

	/// <summary>
	/// Lower values rank better. Best and ExactString share 0, and comparisons such as &lt;=
	/// CaseInsensitivePrefix depend on this order.
	/// </summary>
	public enum MatchType : int
	{
		Best = 0,
		ExactString = 0,
		CaseSensitivePrefix = 1,
		CaseInsensitivePrefix = 2,
		CaseSensitiveSubstring = 3,
		CaseInsensitiveSubstring = 4,
		CaseSensitiveScatter = 5,
		CaseInsensitiveScatter = 6,
		None = 7,
	}
}
