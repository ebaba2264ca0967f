/*
 * Provides stateless string and byte-size helpers with no shared fields. They cover slicing around
 * a separator, key/value splitting, size formatting and parsing in binary (1024) and decimal
 * (1000) units, `{name:arg}` placeholder expansion through a caller-supplied resolver, and
 * command-line tokenizing. ParseBinarySize and ParseDecimalSize strip a unit letter and then
 * delegate to ParseNumber. FormatCountWithNoun can reuse FormatSizeTruncated. The file writers
 * route through ConvertLineEndingsLike and DetectLineEnding so that an existing file keeps its
 * line-ending style.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public static class StringTools
{
	/// <summary>
	/// A null input returns null even when a default is given. A missing separator returns
	/// defaultIfNotFound. For example, "a=b=c" with '=' gives "b=c".
	/// </summary>
	public static string SubstringAfterFirst(string s, char ch, string defaultIfNotFound = null)
	{
		if (s == null)
		{
			return null;
		}
		
		int index = s.IndexOf(ch);
		if (index == -1)
		{
			return defaultIfNotFound;
		}
		
		return s.Substring(index + 1);
	}

	/// <summary>
	/// Lazily yields each position of ch, starting the search at -1 + 1 = 0. For example, "a,b,,c"
	/// with ',' yields 1, 3 and 4. Because this is an iterator, a null s only fails when
	/// enumeration starts.
	/// </summary>
	public static IEnumerable<int> IndexesOf(string s, char ch)
	{
		int startIndex = -1;
		while ((startIndex = s.IndexOf(ch, startIndex + 1)) != -1)
		{
			yield return startIndex;
		}
	}

	/// <summary>
	/// Splits at the last occurrence: "a.b.c" with '.' gives "c".
	/// </summary>
	public static string SubstringAfterLast(string s, char ch, string defaultIfNotFound = null)
	{
		if (s == null)
		{
			return null;
		}
		
		int index = s.LastIndexOf(ch);
		if (index == -1)
		{
			return defaultIfNotFound;
		}
		
		return s.Substring(index + 1);
	}

	/// <summary>
	/// "a.b.c" with '.' gives "a", and a separator at index 0 gives "".
	/// </summary>
	public static string SubstringBeforeFirst(string s, char ch, string defaultIfNotFound = null)
	{
		if (s == null)
		{
			return null;
		}
		
		int index = s.IndexOf(ch);
		if (index == -1)
		{
			return defaultIfNotFound;
		}
		
		return s.Substring(0, index);
	}

	/// <summary>
	/// "a.b.c" with '.' gives "a.b".
	/// </summary>
	public static string SubstringBeforeLast(string s, char ch, string defaultIfNotFound = null)
	{
		if (s == null)
		{
			return null;
		}
		
		int index = s.LastIndexOf(ch);
		if (index == -1)
		{
			return defaultIfNotFound;
		}
		
		return s.Substring(0, index);
	}

	/// <summary>
	/// Uses integer division, so results truncate, and a unit is only chosen above ten of that
	/// unit. For example, 15000 bytes exceeds 10240, and 15000 / 1024 = 14 gives "14K". Exactly
	/// 10240 stays "10240".
	/// </summary>
	public static string FormatSizeTruncated(long bytes, bool appendBytes = false)
	{
		string text = "";
		checked
		{
			if (bytes > 10737418240L)
			{
				bytes /= 1073741824L;
				text = "G";
			}
			else if (bytes > 10485760L)
			{
				bytes /= 1048576L;
				text = "M";
			}
			else if (bytes > 10240L)
			{
				bytes /= 1024L;
				text = "K";
			}
			if (appendBytes)
			{
				// An unscaled value gets " bytes" with a leading space, while a unit letter just
				// gains "B", giving "500 bytes" or "14KB".
				text = ((!(text == "")) ? (text + "B") : " bytes");
			}
			return bytes.ToString() + text;
		}
	}

	/// <summary>
	/// Picks the largest unit the value reaches (at least 1 of it), then shows one decimal only for
	/// small values that are not near a whole number. For example, 1536 gives 1.5 and "1.5KB",
	/// while 1075 gives 1.0498, which prints as "1KB".
	/// </summary>
	public static string FormatBinarySize(long bytes, bool appendBytes = true)
	{
		string text = "";
		double scaled;
		
		if (bytes >= 1099511627776L)
		{
			scaled = (double)bytes / 1099511627776.0;
			text = "T";
		}
		else
		{
			if (bytes >= 1073741824L)
			{
				scaled = (double)bytes / 1073741824.0;
				text = "G";
			}
			else
			{
				if (bytes >= 1048576L)
				{
					scaled = (double)bytes / 1048576.0;
					text = "M";
				}
				else
				{
					if (bytes >= 1024L)
					{
						scaled = (double)bytes / 1024.0;
						text = "K";
					}
					else
					{
						scaled = (double)bytes;
					}
				}
			}
		}
		if (appendBytes)
		{
			text = ((!(text == "")) ? (text + "B") : " bytes");
		}
		
		// Distance from the nearest integer decides whether a decimal place is worth printing.
		double fraction = Math.Abs(scaled - Math.Round(scaled));
		
		// A whole number is printed when the scaled value is at least 16 or lies within 0.05 of an
		// integer. f0 rounds rather than truncates, so 16.7 prints as "17".
		if (!(scaled < 16.0) || !(fraction > 0.05))
		{
			return string.Format("{0:f0}", scaled) + text;
		}
		return string.Format("{0:f1}", scaled) + text;
	}

	/// <summary>
	/// Mirrors FormatBinarySize with powers of 1000 and never appends "B". For example, 2500000
	/// gives 2.5 and "2.5M".
	/// </summary>
	public static string FormatDecimalSize(long bytes)
	{
		string text = "";
		double scaled;
		if (bytes >= 1000000000000L)
		{
			scaled = (double)bytes / 1000000000000.0;
			text = "T";
		}
		else
		{
			if (bytes >= 1000000000L)
			{
				scaled = (double)bytes / 1000000000.0;
				text = "G";
			}
			else
			{
				if (bytes >= 1000000L)
				{
					scaled = (double)bytes / 1000000.0;
					text = "M";
				}
				else
				{
					if (bytes >= 1000L)
					{
						scaled = (double)bytes / 1000.0;
						text = "K";
					}
					else
					{
						scaled = (double)bytes;
					}
				}
			}
		}
		double fraction = Math.Abs(scaled - Math.Round(scaled));
		if (!(scaled < 16.0) || !(fraction > 0.05))
		{
			return string.Format("{0:f0}", scaled) + text;
		}
		return string.Format("{0:f1}", scaled) + text;
	}

	/// <summary>
	/// Applies a unit only if no larger unit was already chosen, its flag is set in options, and
	/// the value divides exactly. Because callers go G, then M, then K, the largest exact unit
	/// wins.
	/// </summary>
	private static void populate_size_suffix(ref ulong value, ref string suffix, ulong multiplier,
		string candidate, SizeFormatOptions options, SizeFormatOptions flag)
	{
		if (!string.IsNullOrEmpty(suffix))
		{
			return;
		}
		
		if ((options & flag) == 0)
		{
			return;
		}
		
		if (value % multiplier == 0)
		{
			value /= multiplier;
			suffix = candidate;
		}
	}
	
	/// <summary>
	/// For example, 3145728 with AllUnits fails the G test, divides exactly by 1048576, and gives
	/// "3M" (or "0x3M" with Hex). 1536 divides by none of the units, so it stays "1536".
	/// </summary>
	public static string FormatSizeWithOptions(ulong value, SizeFormatOptions options)
	{
		string suffix = null;
		// Zero must return early, since 0 divides evenly by every multiplier and would otherwise
		// become "0G".
		if (value == 0)
		{
			return "0";
		}
		populate_size_suffix(ref value, ref suffix, 1024UL * 1024 * 1024, "G", options, SizeFormatOptions.Giga);
		populate_size_suffix(ref value, ref suffix, 1024 * 1024, "M", options, SizeFormatOptions.Mega);
		populate_size_suffix(ref value, ref suffix, 1024, "K", options, SizeFormatOptions.Kilo);
		if ((options & SizeFormatOptions.Hex) != 0)
		{
			return string.Format("0x{0:X}", value) + suffix;
		}
		return value.ToString() + suffix;
	}

	/// <summary>
	/// Decodes from index up to, but not including, the first zero byte, or to the end of the array
	/// if none is found. For example, with a zero at position 5 and index 2, bytes 2 through 4 are
	/// decoded.
	/// </summary>
	public static string ReadNullTerminatedString(byte[] data, int index, Encoding encoding)
	{
		checked
		{
			int end = index;
			while (end < data.Length && data[end] != 0)
			{
				end++;
			}
			
			return encoding.GetString(data, index, end - index);
		}
	}

	/// <summary>
	/// Splits at the first ch and drops the separator: "k=v" gives ("k","v") and "k=" gives
	/// ("k",""). With no separator or a null str, strIfEmpty becomes the key and strIfNotFound the
	/// value.
	/// </summary>
	public static KeyValuePair<string, string> SplitKeyValue(string str, char ch,
		string strIfEmpty = null, string strIfNotFound = null)
	{
		int separatorIndex = str?.IndexOf(ch) ?? (-1);
		checked
		{
			if (separatorIndex == -1)
			{
				return new KeyValuePair<string, string>(strIfEmpty, strIfNotFound);
			}
			return new KeyValuePair<string, string>(str.Substring(0, separatorIndex), str.Substring(separatorIndex + 1));
		}
	}

	/// <summary>
	/// Same split as SplitKeyValue, but both halves are trimmed, and non-null fallback values are
	/// trimmed too.
	/// </summary>
	public static KeyValuePair<string, string> SplitKeyValueTrimmed(string str, char ch,
		string strIfEmpty = null, string strIfNotFound = null)
	{
		int separatorIndex = str?.IndexOf(ch) ?? (-1);
		checked
		{
			if (separatorIndex == -1)
			{
				return new KeyValuePair<string, string>(strIfEmpty?.Trim(), strIfNotFound?.Trim());
			}
			return new KeyValuePair<string, string>(str.Substring(0, separatorIndex).Trim(), str.Substring(separatorIndex + 1).Trim());
		}
	}

	/// <summary>
	/// Skips the whole separator string: "a =&gt; b" with "=&gt;" gives ("a","b"). An empty val
	/// matches at index 0, giving an empty key and the whole trimmed string as the value.
	/// </summary>
	public static KeyValuePair<string, string> SplitKeyValueTrimmed(string str, string val,
		string strIfEmpty = null, string strIfNotFound = null)
	{
		int separatorIndex = str?.IndexOf(val) ?? (-1);
		checked
		{
			if (separatorIndex == -1)
			{
				return new KeyValuePair<string, string>(strIfEmpty?.Trim(), strIfNotFound?.Trim());
			}
			return new KeyValuePair<string, string>(str.Substring(0, separatorIndex).Trim(),
				str.Substring(separatorIndex + val.Length).Trim());
		}
	}

	/// <summary>
	/// Untrimmed string-separator split; the value starts right after the full separator.
	/// </summary>
	public static KeyValuePair<string, string> SplitKeyValue(string str, string val,
		string strIfEmpty = null, string strIfNotFound = null)
	{
		int separatorIndex = str?.IndexOf(val) ?? (-1);
		checked
		{
			if (separatorIndex == -1)
			{
				return new KeyValuePair<string, string>(strIfEmpty, strIfNotFound);
			}
			return new KeyValuePair<string, string>(str.Substring(0, separatorIndex), str.Substring(separatorIndex + val.Length));
		}
	}

	/// <summary>
	/// Splits at the last ch instead: "a.b.c" with '.' gives ("a.b","c").
	/// </summary>
	public static KeyValuePair<string, string> SplitKeyValueAtLast(string str, char ch,
		string strIfEmpty = null, string strIfNotFound = null)
	{
		int separatorIndex = str?.LastIndexOf(ch) ?? (-1);
		checked
		{
			if (separatorIndex == -1)
			{
				return new KeyValuePair<string, string>(strIfEmpty, strIfNotFound);
			}
			return new KeyValuePair<string, string>(str.Substring(0, separatorIndex), str.Substring(separatorIndex + 1));
		}
	}

	/// <summary>
	/// Copies literal text and replaces each outermost `{...}` with resolver(name, arg). Doubled
	/// braces emit a single brace. For example, "Hi {user:upper}!" calls resolver("user","upper"),
	/// and "{{x}}" yields "{x}". An unmatched '}' throws, and a '{' left open at the end drops
	/// everything after it.
	/// </summary>
	public static string ExpandPlaceholders(string format,
		PlaceholderResolver formatter, char delimiter = ':')
	{
		if (format == null)
		{
			return null;
		}
		
		int depth = 0;
		int start = -1;
		StringBuilder stringBuilder = new StringBuilder();
		checked
		{
			for (int i = 0; i < format.Length; i++)
			{
				// "}}" is only treated as an escape outside a placeholder. Inside one, each '}'
				// closes a nesting level instead.
				if (depth == 0 && format[i] == '}' && i < format.Length - 1 && format[i + 1] == '}')
				{
					stringBuilder.Append(format[i]);
					i++;
				}
				else if (format[i] == '{' && i < format.Length - 1 && format[i + 1] == '{')
				{
					stringBuilder.Append(format[i]);
					i++;
				}
				else if (format[i] == '{')
				{
					// Only the outermost brace records start, so nested braces stay part of the
					// name text.
					if (depth == 0)
					{
						start = i;
					}
					depth++;
				}
				else if (format[i] == '}')
				{
					if (depth <= 0)
					{
						throw new Exception("Unexpected '}' in format string");
					}
					depth--;
					if (depth == 0)
					{
						// Takes the text between the outermost braces.
						string text = format.Substring(start + 1, i - start - 1);
						// Starts at -2 so the first search begins at 0. A doubled delimiter moves
						// the search two characters past it. For example, "a::b:c" gives the name
						// "a::b" and the arg "c". A doubled delimiter in the last two characters
						// is not skipped, so "a::" gives "a" and ":".
						int delimiterIndex = -2;
						do
						{
							delimiterIndex = text.IndexOf(delimiter, delimiterIndex + 2);
						} while (delimiterIndex != -1 && delimiterIndex < text.Length - 2 && text[delimiterIndex + 1] == delimiter);
						string arg = null;
						if (delimiterIndex != -1)
						{
							arg = text.Substring(delimiterIndex + 1);
							text = text.Substring(0, delimiterIndex);
						}
						// A name holding nested placeholders is expanded first. For example,
						// "{a{b}}" resolves "b", then passes "a" plus that result to the resolver.
						// The arg is null when there was no delimiter.
						if (text.Contains("{"))
						{
							text = ExpandPlaceholders(text, formatter, delimiter);
						}
						stringBuilder.Append(formatter(text, arg));
					}
				}
				else if (depth == 0)
				{
					stringBuilder.Append(format[i]);
				}
			}
			return stringBuilder.ToString();
		}
	}

	/// <summary>
	/// Counts matching leading characters up to the shorter length: "abcd" and "abxy" give 2.
	/// </summary>
	public static int CommonPrefixLength(string a, string b)
	{
		int length = Math.Min(a.Length, b.Length);
		checked
		{
			for (int i = 0; i < length; i++)
			{
				if (a[i] != b[i])
				{
					return i;
				}
			}
			return length;
		}
	}

	/// <summary>
	/// Lowercases each character with the current culture before comparing.
	/// </summary>
	public static int CommonPrefixLengthIgnoreCase(string a, string b)
	{
		int length = Math.Min(a.Length, b.Length);
		checked
		{
			for (int i = 0; i < length; i++)
			{
				if (char.ToLower(a[i]) != char.ToLower(b[i]))
				{
					return i;
				}
			}
			return length;
		}
	}

	/// <summary>
	/// Puts each item on its own line, starting with CRLF and a tab after the header. The footer
	/// gets its own CRLF only when it is non-empty.
	/// </summary>
	public static string JoinWithIndentedLines(string header, IEnumerable commands, string footer)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if (!string.IsNullOrEmpty(header))
		{
			stringBuilder.Append(header);
		}
		if (commands != null)
		{
			foreach (object obj in commands)
			{
				stringBuilder.Append("\r\n\t");
				stringBuilder.Append(obj.ToString());
			}
		}
		if (!string.IsNullOrEmpty(footer))
		{
			stringBuilder.Append("\r\n");
			stringBuilder.Append(footer);
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Only spaces and tabs count as whitespace. An all-blank string is returned whole, and null
	/// gives "".
	/// </summary>
	public static string GetLeadingWhitespace(string str)
	{
		if (str == null)
		{
			return "";
		}
		checked
		{
			for (int i = 0; i < str.Length; i++)
			{
				if (str[i] != ' ' && str[i] != '\t')
				{
					return str.Substring(0, i);
				}
			}
			return str;
		}
	}

	/// <summary>
	/// A null sequence returns null rather than an empty string.
	/// </summary>
	public static string JoinStrings(string delimiter, IEnumerable<string> strings)
	{
		if (strings == null)
		{
			return null;
		}
		return string.Join(delimiter, strings.ToArray<string>());
	}

	/// <summary>
	/// Prefixes every item, then joins the items with CRLF and no trailing line break.
	/// </summary>
	public static string PrefixLines(IEnumerable<string> strings, string prefix = "")
	{
		if (strings == null)
		{
			return null;
		}
		return string.Join("\r\n", strings.Select((string a) => prefix + a).ToArray<string>());
	}

	/// <summary>
	/// Null and empty entries are dropped, so no doubled delimiters appear.
	/// </summary>
	public static string JoinNonEmpty(string delimiter, params string[] strings)
	{
		return string.Join(delimiter, (from s in strings
		where !string.IsNullOrEmpty(s)
		select s).ToArray<string>());
	}

	/// <summary>
	/// Splits on spaces outside double quotes, keeping the quotes in the tokens, and runs of spaces
	/// yield no empty tokens. For example, `a "b c"  d` gives a, "b c" and d. Tabs are not
	/// separators.
	/// </summary>
	public static List<string> SplitCommandLine(string str)
	{
		checked
		{
			int start = 0;
			bool inQuotes = false;
			List<string> list = new List<string>();
			if (str == null)
			{
				return list;
			}
			for (int i = 0; i < str.Length; i++)
			{
				if (str[i] == '"')
				{
					inQuotes = !inQuotes;
				}
				else if (str[i] == ' ' && !inQuotes)
				{
					if (i != start)
					{
						list.Add(str.Substring(start, i - start));
					}
					start = i + 1;
				}
			}
			if (start != str.Length)
			{
				list.Add(str.Substring(start));
			}
			return list;
		}
	}

	public static string SplitPascalCase(string s)
	{
		string text = s;
		checked
		{
			for (int i = 0; i < text.Length; i++)
			{
				if (i > 0 && char.IsUpper(text[i]))
				{
					// i++ steps past the inserted space, so the following line lowercases the
					// capital letter itself. For example, "FooBar" gives "Foo bar" and "ABC" gives
					// "A b c".
					text = text.Insert(i++, " ");
					text = text.Substring(0, i) + char.ToLower(text[i]).ToString() + text.Substring(i + 1);
				}
			}
			return text;
		}
	}

	/// <summary>
	/// Adds "s" for every value other than exactly 1. With Humanize, the number goes through
	/// FormatSizeTruncated, so 20000 "file" gives "19K files". OmitZero makes zero return null.
	/// </summary>
	public static string FormatCountWithNoun(long value, string unit, CountFormatOptions options = CountFormatOptions.None)
	{
		if ((options & CountFormatOptions.OmitZero) != 0 && value == 0L)
		{
			return null;
		}
		
		string text = (((options & CountFormatOptions.Humanize) != 0) ? FormatSizeTruncated(value) : value.ToString());
		
		if (value == 1L)
		{
			return text + " " + unit;
		}
		return text + " " + unit + "s";
	}

	/// <summary>
	/// value is set to 0 on failure so the out parameter is always assigned.
	/// </summary>
	public static bool TryParseNumber(string s, out ulong value)
	{
		ulong? parsed = ParseNumber(s);
		if (parsed != null)
		{
			value = parsed.Value;
			return true;
		}
		value = 0uL;
		return false;
	}

	/// <summary>
	/// Only the text before the first space is parsed, so "42 bytes" gives 42 but " 42" gives null.
	/// A "0x" prefix in any case switches to hex, so "0x1F" gives 31.
	/// </summary>
	public static ulong? ParseNumber(string s)
	{
		if (s == null)
		{
			return null;
		}
		
		int space = s.IndexOf(' ');
		if (space != -1)
		{
			s = s.Substring(0, space);
		}
		
		if (s.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
		{
			if (!ulong.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, null, out ulong result))
			{
				return null;
			}
			return result;
		}
		
		if (!ulong.TryParse(s, out ulong result2))
		{
			return null;
		}
		return result2;
	}

	/// <summary>
	/// Trims, strips one case-insensitive K/M/G suffix as a power of 1024, and parses the rest with
	/// ParseNumber. For example, "4k" gives 4096, and "4 K" also works because ParseNumber stops at
	/// the space. "10B" has no recognized suffix and fails to parse.
	/// </summary>
	public static ulong? ParseBinarySize(string s)
	{
		s = s?.Trim();
		
		if (string.IsNullOrEmpty(s))
		{
			return null;
		}
		
		ulong multiplier;
		
		switch (char.ToUpper(s[s.Length - 1]))
		{
			case 'K':
				multiplier = 1024;
				break;
			case 'M':
				multiplier = 1048576;
				break;
			case 'G':
				multiplier = 1073741824;
				break;
			default:
				multiplier = 1;
				break;
		}
		
		if (multiplier != 1)
		{
			s = s.Substring(0, s.Length - 1);
		}
		ulong? number = ParseNumber(s);
		ulong? result;
		if (number == null)
		{
			result = null;
		}
		else
		{
			ulong value = number.GetValueOrDefault();
			result = value * multiplier;
		}
		return result;
	}
	
	/// <summary>
	/// Same as ParseBinarySize but with powers of 1000: "2M" gives 2000000 and "0x10K" gives 16000.
	/// </summary>
	public static ulong? ParseDecimalSize(string s)
	{
		s = s?.Trim();
		
		if (string.IsNullOrEmpty(s))
		{
			return null;
		}

		ulong multiplier;
		
		checked
		{
			switch (char.ToUpper(s[s.Length - 1]))
			{
				case 'K':
					multiplier = 1000;
					break;
				case 'M':
					multiplier = 1000000;
					break;
				case 'G':
					multiplier = 1000000000;
					break;
				default:
					multiplier = 1;
					break;
			}
		}
		
		if (multiplier != 1)
		{
			s = s.Substring(0, s.Length - 1);
		}
		
		ulong? number = ParseNumber(s);
		
		ulong? result;
		if (number == null)
		{
			result = null;
		}
		else
		{
			ulong value = number.GetValueOrDefault();
			result = value * multiplier;
		}
		return result;
	}

	/// <summary>
	/// Trims, then takes a quoted first token (without its quotes) or the text before the first
	/// space. The remainder is trimmed into Rest. For example, `"my file" -x` gives Value "my file"
	/// and Rest "-x". An unclosed quote returns the whole text, quote included, with Rest null, and
	/// null input leaves both fields null.
	/// </summary>
	public static TokenPair SplitFirstArgument(string text)
	{
		if (text == null)
		{
			return default(TokenPair);
		}
		
		text = text.Trim();
		if (text.StartsWith("\""))
		{
			int num = text.IndexOf("\"", 1);
			if (num == -1)
			{
				return new TokenPair
				{
					Value = text
				};
			}
			return new TokenPair
			{
				Value = text.Substring(1, num - 1).Trim(),
				Rest = text.Substring(num + 1).Trim()
			};
		}
		else
		{
			int num = text.IndexOf(" ");
			if (num == -1)
			{
				return new TokenPair
				{
					Value = text
				};
			}
			return new TokenPair
			{
				Value = text.Substring(0, num).Trim(),
				Rest = text.Substring(num + 1).Trim()
			};
		}
	}
	
	public static string QuoteIfNeeded(string input)
	{
		if (input == null)
		{
			return input;
		}

		// Wraps in quotes only when there is a space and no leading quote. Inner quotes are not
		// escaped.
		if (input.IndexOf(' ') != -1 && !input.StartsWith("\""))
		{
			return "\"" + input + "\"";
		}
		return input;
	}
	
	/// <summary>
	/// Regex.Escape turns a space into "\ ", so "a b" becomes "\"a\\ b\"". UnquoteAndUnescape
	/// reverses this.
	/// </summary>
	public static string EscapeAsQuotedRegex(string input)
	{
		string result = "\"";
		result += Regex.Escape(input);
		return result + "\"";
	}

	public static string UnquoteAndUnescape(string input)
	{
		// Input containing no quote at all is returned untouched, not even trimmed.
		if (string.IsNullOrEmpty(input) || !input.Contains("\""))
		{
			return input;
		}
		
		input = input.Trim();
		// Text not wrapped in quotes after trimming is returned trimmed but not unescaped.
		if (input[0] != '"' || input[input.Length - 1] != '"')
		{
			return input;
		}
		return Regex.Unescape(input.Substring(1, input.Length - 2));
	}
	
	/// <summary>
	/// Returns null instead of throwing for a null string or any out-of-range span. start equal to
	/// Length with count 0 gives "".
	/// </summary>
	public static string SafeSubstring(this string str, int start, int count)
	{
		if (str == null)
		{
			return null;
		}
		if (start < 0 || start > str.Length)
		{
			return null;
		}
		
		// The negative-sum test catches start + count wrapping past int.MaxValue.
		if (count < 0 || start + count < 0 || start + count > str.Length)
		{
			return null;
		}
		return str.Substring(start, count);
	}
	
	public static string ToEnabledText(bool enabled)
	{
		return enabled ? "enabled" : "disabled";
	}

	/// <summary>
	/// Divides by the speed multiplier, then steps through ns, us and ms, dividing by 1000 while
	/// the value is at least 10000. For example, 25000000 ns gives 25000 us and then "25 ms".
	/// Anything still too large ends in seconds. Zero gives "0" with no unit.
	/// </summary>
	public static string FormatDuration(double nanoseconds, double speedMultipler)
	{
		if (nanoseconds == 0.0)
		{
			return "0";
		}
		
		string[] array = new string[] { "ns", "us", "ms" };
		double value = nanoseconds / speedMultipler;
		foreach (string text in array)
		{
			if (value < 10000.0)
			{
				return string.Format("{0:f0} " + text, Math.Round(value));
			}
			value /= 1000.0;
		}
		return string.Format("{0:f0} sec", Math.Round(value));
	}

	/// <summary>
	/// Skips null and empty names, and the first non-empty name seeds the prefix, which each later
	/// name can only shorten. For example, fooBar, fooBaz and food give "foo". With ignoreCase, the
	/// result keeps the first name's casing, and null means no non-empty names were seen.
	/// </summary>
	public static string CommonPrefixOfAll(IEnumerable<string> names, bool ignoreCase)
	{
		string prefix = null;
		checked
		{
			foreach (string name in names)
			{
				if (!string.IsNullOrEmpty(name))
				{
					if (prefix == null)
					{
						prefix = name;
					}
					int length = ignoreCase ? CommonPrefixLengthIgnoreCase(prefix, name) : 
						CommonPrefixLength(prefix, name);
					if (length >= 0)
					{
						prefix = prefix.Substring(0, length);
					}
					else
					{
						return null;
					}
				}
			}
			return prefix;
		}
	}

	public static bool IsLineBreak(string s)
	{
		// True only for a string that is exactly one line-break sequence.
		return s == "\r" || s == "\n" || s == "\r\n";
	}

	/// <summary>
	/// Removes the trailing run of CR/LF characters from s through the reference and returns the
	/// removed run. For example, "abc\r\n" leaves "abc" and returns "\r\n".
	/// </summary>
	public static string StripTrailingNewlines(ref string s)
	{
		checked
		{
			int end = s.Length;
			while (end > 0 && (s[end - 1] == '\r' || s[end - 1] == '\n'))
			{
				end--;
			}
			string result = s.Substring(end);
			s = s.Substring(0, end);
			return result;
		}
	}

	public static void WriteTextPreservingLineEndings(string fileName, string content)
	{
		// An existing file's line-ending style wins, while a new file gets content exactly as
		// given.
		if (File.Exists(fileName))
		{
			content = ConvertLineEndingsLike(content, File.ReadAllText(fileName));
		}
		File.WriteAllText(fileName, content);
	}

	/// <summary>
	/// Counts CR and LF separately and reports LineFeed only when CRs are fewer than half the LFs,
	/// using integer division. For example, 10 LF with 4 CR gives LineFeed, but 5 CR gives CrLf.
	/// Text with no line breaks also gives CrLf, since 0 &lt; 0 is false.
	/// </summary>
	public static LineEndingStyle DetectLineEnding(string text)
	{
		int crCount = 0;
		int lfCount = 0;
		checked
		{
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '\r')
				{
					crCount++;
				}
				else if (c == '\n')
				{
					lfCount++;
				}
			}
			if (crCount < lfCount / 2)
			{
				return LineEndingStyle.LineFeed;
			}
			return LineEndingStyle.CrLf;
		}
	}

	public static string ConvertLineEndingsLike(string text, string eolProvidingFile)
	{
		LineEndingStyle targetStyle = DetectLineEnding(eolProvidingFile);
		LineEndingStyle textStyle = DetectLineEnding(text);
		// When the styles differ, CRLF is first collapsed to LF so that expanding LF afterwards
		// cannot produce CR CR LF.
		if (targetStyle != textStyle)
		{
			text = text.Replace("\r\n", "\n");
			if (targetStyle == LineEndingStyle.CrLf)
			{
				text = text.Replace("\n", "\r\n");
			}
		}
		return text;
	}

	public static void WriteOrVerifyFile(string fileName, string content, bool verifyOnly,
		string errorMessage)
	{
		if (verifyOnly)
		{
			// Verification compares the file with content converted to the file's own style, so
			// line-ending differences alone never fail. A missing or different file throws, with
			// every '@' in the message replaced by the file name.
			if (!File.Exists(fileName) || File.ReadAllText(fileName) != ConvertLineEndingsLike
				(content, File.ReadAllText(fileName)))
			{
				throw new Exception(errorMessage.Replace("@", fileName));
			}
		}
		else
		{
			WriteTextPreservingLineEndings(fileName, content);
		}
	}

	public static void WriteLinesPreservingLineEndings(string fileName, IEnumerable<string> lines)
	{
		if (File.Exists(fileName))
		{
			// An existing file is joined with its detected separator and no trailing newline. A
			// new file goes through WriteAllLines, which ends every line with Environment.NewLine.
			if (DetectLineEnding(File.ReadAllText(fileName)) == LineEndingStyle.CrLf)
			{
				File.WriteAllText(fileName, string.Join("\r\n", lines.ToArray()));
			}
			else
			{
				File.WriteAllText(fileName, string.Join("\n", lines.ToArray()));
			}
		}
		else
		{
			File.WriteAllLines(fileName, lines.ToArray());
		}
	}

	/// <summary>
	/// Parses two characters per byte, so "0aFF" gives two bytes. Odd lengths and non-hex pairs
	/// throw ArgumentException.
	/// </summary>
	public static byte[] HexToBytes(string str)
	{
		checked
		{
			if (str.Length % 2 != 0)
			{
				throw new ArgumentException("Invalid hex sequence: " + str);
			}
			byte[] array = new byte[str.Length / 2];
			for (int i = 0; i < array.Length; i++)
			{
				if (!byte.TryParse(str.Substring(i * 2, 2), NumberStyles.HexNumber, null, out byte b))
				{
					throw new ArgumentException("Invalid hex sequence: " + str);
				}
				array[i] = b;
			}
			return array;
		}
	}

	public static string BytesToHex(byte[] arr)
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (byte b in arr)
		{
			// Writes lowercase with two digits per byte, so HexToBytes reads the output back.
			stringBuilder.AppendFormat("{0:x2}", b);
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Splits like SplitCommandLine but records each token's span. With honorEscapes, a backslash
	/// keeps the next space from splitting. For example, `a\ b c` gives `a\ b` at (0,4) and c at
	/// (5,6). A quote after a backslash still toggles quoting.
	/// </summary>
	public static List<ArgSegment> TokenizeCommandLine(string str, bool honorEscapes = false)
	{
		int start = 0;
		bool inQuotes = false;
		bool escaped = false;
		checked
		{
			List<ArgSegment> list = new List<ArgSegment>();
			if (str == null)
			{
				return list;
			}
			for (int i = 0; i < str.Length; i++)
			{
				if (str[i] == '"')
				{
					inQuotes = !inQuotes;
				}
				else if (str[i] == ' ' && !inQuotes && !escaped)
				{
					if (i != start)
					{
						list.Add(new ArgSegment(start, i, str.Substring(start, i - start)));
					}
					start = i + 1;
				}
				// continue skips the reset below, so the escape covers exactly the next character.
				// A second backslash clears it, which means "\\\\" does not escape.
				if (honorEscapes && !escaped && str[i] == '\\')
				{
					escaped = true;
					continue;
				}
				escaped = false;
			}
			if (start != str.Length)
			{
				list.Add(new ArgSegment(start, str.Length, str.Substring(start)));
			}
			return list;
		}
	}

	public static string TruncateWithEllipsis(string str, int maxLength)
	{
		// The "..." is added beyond maxLength, so the result is maxLength + 3 characters. A null
		// str passes through, because the lifted comparison is false.
		if (str?.Length > maxLength)
		{
			return str.Substring(0, maxLength) + "...";
		}
		return str;
	}

	/// <summary>
	/// A half-open span [StartIndex, EndIndex) of the tokenized string plus its text. For segments
	/// built by TokenizeCommandLine, Length equals Text.Length.
	/// </summary>
	public struct ArgSegment
	{
		public readonly int StartIndex;

		public readonly int EndIndex;

		public readonly string Text;

		public ArgSegment(int startIndex, int endIndex, string text)
		{
			StartIndex = startIndex;
			EndIndex = endIndex;
			Text = text;
		}

		public int Length
		{
			get { return EndIndex - StartIndex; }
		}

		public override string ToString()
		{
			// A default instance has a null Text, and this turns it into "".
			return Text ?? "";
		}
	}

	/// <summary>
	/// Receives the placeholder name and the text after its delimiter, which is null when the
	/// placeholder had no delimiter.
	/// </summary>
	public delegate string PlaceholderResolver(string name, string format);

	/// <summary>
	/// Holds the result of SplitFirstArgument. Rest stays null when only one token was found.
	/// </summary>
	public struct TokenPair
	{
		public string Value;

		public string Rest;
	}

	/// <summary>
	/// Tested bitwise by FormatSizeWithOptions. AllUnits is Kilo | Mega | Giga (2 + 4 + 8) and
	/// leaves Hex off.
	/// </summary>
	public enum SizeFormatOptions
	{
		None = 0,
		Hex = 1,
		Kilo = 2,
		Mega = 4,
		Giga = 8,
		AllUnits = 14
	}

	/// <summary>
	/// The return value of DetectLineEnding.
	/// </summary>
	public enum LineEndingStyle
	{
		LineFeed,
		CrLf
	}

	/// <summary>
	/// Options for FormatCountWithNoun, which may be combined.
	/// </summary>
	[Flags]
	public enum CountFormatOptions
	{
		None = 0,
		Humanize = 1,
		OmitZero = 2
	}
}
