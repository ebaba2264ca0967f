/*
 * Turns the user's text filter into a matcher object that both tests strings and splits them into
 * highlighted blocks. CreateMatcher returns a plain case-insensitive substring matcher unless the
 * text holds an operator character. In that case the text is split on ';' into terms, and each
 * term is parsed for a leading negation, a start anchor and an end anchor. MatchingFilterBase
 * rebuilds Matcher whenever TextFilter changes, and subclasses call the base OnFilterChanged first
 * so the new Matcher is in place before they react.
 */
using System;
using Dravidor.GUI.WPF.SmartTextEditors;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Text;

public abstract class MatchingFilterBase : FilterControllerBase
{
	protected MatchingFilterBase(IFilterSuggestionManager suggestions) : base(suggestions)
	{
	}

	protected IFilterMatcher Matcher { get; private set; }

	/// <summary>
	/// Null or empty text gives null, meaning no filtering. Example: "foo;-bar" contains ';' and
	/// '-', so it becomes a PatternMatcher with a contains-term foo and an exclusion-term bar,
	/// while "foo bar" becomes a SubstringMatcher.
	/// </summary>
	public static IFilterMatcher CreateMatcher(string filter)
	{
		if (string.IsNullOrEmpty(filter))
			return null;
		if (filter.IndexOfAny(PatternMatcher.SpecialChars) != -1)
			return new PatternMatcher(filter);
		else
			return new SubstringMatcher(filter);
	}

	protected override void OnFilterChanged() => Matcher = CreateMatcher(TextFilter);

	/// <summary>
	/// Falls back to a single unhighlighted block both when no filter is set and when the matcher
	/// returns null for this text.
	/// </summary>
	public ColoredTextBlockCollection HighlightEnum<T1>(string text, T1 value) where T1 : Enum
		=> Matcher?.Highlight(text, typeof(T1), Convert.ToInt32(value)) ?? ColoredTextBlockCollection.MakeSimple(text);

	protected class SubstringMatcher : IFilterMatcher
	{
		string _Filter;
		public SubstringMatcher(string filter) => _Filter = filter;
		public bool IsMatch(string item)
		{
			if(string.IsNullOrEmpty(item))
				return false;
			return item.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1;
		}

		public ColoredTextBlockCollection Highlight(string text, Type type, int value, string prefix = null) 
			=> ColoredTextBlockCollection.HighlightAll(text, _Filter, StringComparison.InvariantCultureIgnoreCase, type, value, prefix);
	}

	protected class PatternMatcher : IFilterMatcher
	{
		/// <summary>
		/// A boundary marker, +1 where a match begins and -1 just past where it ends, so summing
		/// deltas in position order gives how many matches cover each point.
		/// </summary>
		struct MatchSpan
		{
			public readonly int Start, Delta;
			public MatchSpan(int start, int delta)
			{
				Start = start;
				Delta = delta;
			}

			public static void AddMarkers(List<MatchSpan> list, int start, int length)
			{
				list.Add(new MatchSpan(start, 1));
				list.Add(new MatchSpan(start + length, -1));
			}
			public override string ToString()
			{
				return $"[{Start}] = {Delta}";
			}
		}

		public const char StartAnchorChar = '^';
		public const char EndAnchorChar = '$';
		public const char SeparatorChar = ';';
		public const char NegationChar = '-';

		public static readonly char[] SpecialChars =new[] { StartAnchorChar, EndAnchorChar, SeparatorChar, NegationChar };

		readonly PatternTerm[] _Terms;

		public PatternMatcher(string filter)
		{
			// Terms left empty after operators are stripped, such as a lone "-" or the piece after
			// a trailing ";", are dropped.
			_Terms = filter.Split(new[] {SeparatorChar}).Select(PatternTerm.Parse).ArrayWhere(t => t.Text.Length > 0);
		}

		struct PatternTerm
		{
			public readonly PatternAnchor Anchor;
			public readonly string Text;
			public readonly bool IsExclusion;
			const StringComparison _ComparisonType = StringComparison.InvariantCultureIgnoreCase;

			public PatternTerm(PatternAnchor anchor, string text, bool isExclusion)
			{
				Anchor = anchor;
				Text = text;
				IsExclusion = isExclusion;

			}

			/// <summary>
			/// Example: "-^abc$" sets IsExclusion, ORs StartsWith and EndsWith into Exact (1|2 = 3)
			/// and keeps the text abc. '-' counts only as the first character and '^' only right
			/// after it, so operators elsewhere in a term stay literal text.
			/// </summary>
			public static PatternTerm Parse(string filter)
			{
				bool isExclusion = false;
				var anchor = PatternAnchor.Contains;
				int startIndex = 0, endIndex = 0;
				if (filter.Length > startIndex && filter[startIndex] == NegationChar)
				{
					isExclusion = true;
					startIndex++;
				}
				if (filter.Length > startIndex && filter[startIndex] == StartAnchorChar)
				{
					anchor |= PatternAnchor.StartsWith;
					startIndex++;
				}
				if (filter.Length > endIndex && filter[filter.Length - 1 - endIndex] == EndAnchorChar)
				{
					anchor |= PatternAnchor.EndsWith;
					endIndex++;
				}
				return new PatternTerm(anchor, filter.Substring(startIndex, filter.Length - startIndex - endIndex), isExclusion);
			}

			public bool Matches(string item)
			{
				switch(Anchor)
				{
					case PatternAnchor.StartsWith:
						return item.StartsWith(Text, _ComparisonType);
					case PatternAnchor.EndsWith:
						return item.EndsWith(Text, _ComparisonType);
					case PatternAnchor.Exact:
						return item.Equals(Text, _ComparisonType);
					default:
						return item.IndexOf(Text, _ComparisonType) != -1;
				}
			}

			public void CollectSpans(string text, List<MatchSpan> factors)
			{
				switch (Anchor)
				{
					case PatternAnchor.StartsWith:
						if (text.StartsWith(Text, _ComparisonType))
							MatchSpan.AddMarkers(factors, 0, Text.Length);
						break;
					case PatternAnchor.EndsWith:
						if (text.EndsWith(Text, _ComparisonType))
							MatchSpan.AddMarkers(factors, text.Length - Text.Length, Text.Length);
						break;
					case PatternAnchor.Exact:
						if (text.Equals(Text, _ComparisonType))
							MatchSpan.AddMarkers(factors, 0, Text.Length);
						break;
					default:
						{
							if (Text.Length > 0)
							{
								// The search resumes past each match, so occurrences never
								// overlap: "aa" in "aaa" marks only index 0.
								int start = 0;
								while (true)
								{
									int index = text.IndexOf(Text, start, StringComparison.InvariantCultureIgnoreCase);
									if (index == -1)
										break;
									MatchSpan.AddMarkers(factors, index, Text.Length);
									start = index + Text.Length;
								}
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Exact equals StartsWith and EndsWith combined, which Parse relies on when it ORs the two
		/// flags.
		/// </summary>
		enum PatternAnchor
		{
			Contains = 0,
			StartsWith = 1,
			EndsWith = 2,
			Exact = 3
		}

		public bool IsMatch(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;

			// Starts true only when every term is an exclusion, so text then passes unless an
			// exclusion hits; otherwise at least one positive term has to match.
			bool anyPositiveFilter = !_Terms.Any(t => !t.IsExclusion);

			// The loop keeps running after a positive match so later exclusions can still reject
			// the text; only further positive checks are skipped.
			foreach (var comp in _Terms)
			{
				if (comp.IsExclusion)
				{
					if (comp.Matches(text))
						return false;
				}
				else if(!anyPositiveFilter)
				{
					if (comp.Matches(text))
						anyPositiveFilter = true;
				}
			}
			return anyPositiveFilter;
		}

		public ColoredTextBlockCollection Highlight(
			string text, Type enumType, int enumValue, string prefix = null)
		{
			// Returns null when an exclusion matches or no positive term matches anywhere, leaving
			// HighlightEnum to show plain text.
			var factors = new List<MatchSpan>();
			foreach(var comp in _Terms)
			{
				if (comp.IsExclusion)
				{
					if (comp.Matches(text))
						return null;
				}
				else
					comp.CollectSpans(text, factors);
			}

			if (factors.Count == 0)
				return null;

			factors.Sort((a, b) => a.Start.CompareTo(b.Start));

			var blocks = new List<ColoredTextBlock>();

			if (!string.IsNullOrEmpty(prefix))
				blocks.Add(new ColoredTextBlock(prefix, 0, 0));

			int start = 0;
			int counter = 0;
			// Text is cut only where coverage switches between zero and nonzero, so overlapping
			// matches merge into one block. Example: "ab" in "abcab" gives markers 0:+1, 2:-1,
			// 3:+1, 5:-1 and the blocks ab (enumValue), c (0), ab (enumValue).
			foreach(var factor in factors)
			{
				bool newValue;
				bool previousValue = counter != 0;
				counter += factor.Delta;
				bool currentValue = counter != 0;
				newValue = previousValue != currentValue;

				if (newValue && factor.Start > start)
				{
					// The counter has just dropped to zero, so the text before this marker lay
					// inside a match.
					bool isPositive = counter == 0;

					blocks.Add(new ColoredTextBlock(text.Substring(start, factor.Start - start), isPositive
						? enumValue : 0, 0));
					start = factor.Start;
				}
			}
			// Adds the unmatched tail after the last cut.
			if(start < text.Length)
				blocks.Add(new ColoredTextBlock(text.Substring(start), 0, 0));
			return new ColoredTextBlockCollection(enumType, blocks);
		}
	}

	public interface IFilterMatcher
	{
		bool IsMatch(string item);
		ColoredTextBlockCollection Highlight(string text, Type enumType, int enumValue, string prefix = null);
	}
}

/// <summary>
/// Lets outside code react to each filter change through a callback and read the current matcher.
/// </summary>
public class CallbackFilterController : MatchingFilterBase
{
	private readonly Action _Callback;

	public CallbackFilterController(Action callback, IFilterSuggestionManager suggestions = null) : base(suggestions)
	{
		_Callback = callback;
	}

	protected override void OnFilterChanged()
	{
		base.OnFilterChanged();
		_Callback?.Invoke();
	}

	/// <summary>
	/// Re-exposes the protected Matcher as public and read-only.
	/// </summary>
	public new IFilterMatcher Matcher => base.Matcher;
}
