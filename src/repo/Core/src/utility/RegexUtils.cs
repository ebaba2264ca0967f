/*
 * Holds a regular expression loaded from XML that runs on either a pluggable native engine or .NET
 * Regex, and returns results through IRegexMatch. ReadXml collects optional hint substrings and
 * the expression text, then SetRegex chooses the engine. Match and IsMatch first reject input that
 * contains none of the hints, then delegate to whichever engine was built. A RegexProfiler can
 * attach a handle to an instance so that the time of each call is summed under a name. Subclasses
 * turn on case-insensitivity before ReadXml runs, or also read a PrimaryIndex attribute.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Generic;
using MeldeTia.Tools;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace MeldeTia
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct BasicRegexGroup
	{
		/// <summary>
		/// The sequential layout and marshalling attributes let the array be handed to unmanaged
		/// code, as Match does for the native engine.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)] public string Value;
		[MarshalAs(UnmanagedType.I4)] public int Index, Length;
		public override string ToString()
		{
			return Value;
		}
	}

	public class SerializableRegex : IXmlSerializable
	{
		INativeRegex _NativeRegex;
		int _FastRegexGroupCount;
		Regex _ManagedRegex;
		string _Expression;
		List<string> _Hints;

		/// <summary>
		/// Shared by all instances. While it is null, requests for the native engine fall back to
		/// managed Regex.
		/// </summary>
		public static INativeRegexEngine NativeRegexEngine;

		/// <summary>
		/// Read by ReadXml. Only the Nocase subclass sets it, in its constructor.
		/// </summary>
		protected bool IsCaseInsensitive;

		/// <summary>
		/// When the native engine yields an object, its group count is cached for sizing group
		/// arrays; otherwise a managed Regex is built. The managed options are IgnoreCase alone or
		/// Compiled alone.
		/// </summary>
		protected void SetRegex(string expr, bool ignoreCase, bool useNativeEngine)
		{
			_Expression = expr;
			if (useNativeEngine)
			{
				_NativeRegex = NativeRegexEngine?.CreateRegexObject(expr, ignoreCase ? MatchOptions.IgnoreCase : default(MatchOptions));
				if (_NativeRegex != null)
					_FastRegexGroupCount = _NativeRegex.GroupCount;
			}

			if (_NativeRegex == null)
				_ManagedRegex = new Regex(expr, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.Compiled);
		}

		public override string ToString()
		{
			return _Expression ?? "empty";
		}
		public SerializableRegex() { }

		/// <summary>
		/// Always case-sensitive and managed, whatever NativeRegexEngine holds.
		/// </summary>
		public SerializableRegex(string rx)
		{
			SetRegex(rx, false, false);
		}

		internal RegexProfiler.Handle ProfilerHandle;

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public virtual void ReadXml(XmlReader reader)
		{
			// Attributes must be read before ReadElementContentAsString, which moves the reader
			// past the element. The native engine is used only when UseNativeEngine is exactly
			// "1".
			string useNative = reader.GetAttribute("UseNativeEngine");
			string hint = reader.GetAttribute("Hint");
			if (!string.IsNullOrEmpty(hint))
			{
				_Hints = new List<string>();
				// Hints come from "Hint", then "Hint2", "Hint3" and so on, stopping at the first
				// one that is missing or empty. For example, Hint="ab" and Hint2="cd" with no
				// Hint3 give ["ab", "cd"].
				for (int i = 2; !string.IsNullOrEmpty(hint); i++)
				{
					_Hints.Add(hint);
					hint = reader.GetAttribute("Hint" + i.ToString());
				}
			}
			SetRegex(reader.ReadElementContentAsString(), IsCaseInsensitive, useNative == "1");
		}

		/// <summary>
		/// A cheap prefilter: it passes when there are no hints or s is null, and otherwise
		/// requires at least one hint to occur as a substring.
		/// </summary>
		public bool HintMatches(string s)
		{
			if (_Hints == null || s == null)
				return true;

			foreach (var hint in _Hints)
				if (s.Contains(hint))
					return true;
			return false;
		}

		public void WriteXml(XmlWriter writer)
		{
			// Only the expression text is written; the Hint and UseNativeEngine attributes that
			// ReadXml reads are not emitted.
			if (_Expression != null)
				writer.WriteString(_Expression);
		}

		private class DummyMatchImpl : IRegexMatch
		{
			public bool Success => false;
			public BasicRegexGroup[] Groups { get; } = new BasicRegexGroup[0];
		}

		/// <summary>
		/// One shared instance with Success false and no groups, returned when the hints rule out
		/// the input.
		/// </summary>
		private static readonly DummyMatchImpl DummyMatch = new DummyMatchImpl();

		public virtual IRegexMatch Match(string s)
		{
			// With no profiler attached, the using statement gets null and times nothing; true
			// files the time under Match rather than IsMatch.
			using (ProfilerHandle?.LogTime(s, true))
			{
				if (s == null)
					s = "";
				if (!HintMatches(s))
					return DummyMatch;

				if (_NativeRegex != null)
				{
					// Each call gets a fresh group array sized by the cached count, so results
					// from separate calls do not share storage.
					var groups = new BasicRegexGroup[_FastRegexGroupCount];
					return new FastMatchWrapper(_NativeRegex.Match(s, groups, groups.Length), groups);
				}
				// When no managed regex exists either, the wrapper reports failure and an empty
				// group list.
				return new SlowMatchWrapper(_ManagedRegex?.Match(s));
			}
		}

		class SlowMatchWrapper : IRegexMatch
		{
			Match _Match;
			BasicRegexGroup[] _CachedGroups;

			public SlowMatchWrapper(Match match)
			{
				_Match = match;
			}

			BasicRegexGroup TranslateGroup(Group g)
			{
				return new BasicRegexGroup { Index = g.Index, Length = g.Length, Value = g.Value };

			}

			public bool Success => _Match?.Success ?? false;

			public BasicRegexGroup[] Groups
			{
				get
				{
					// Groups are translated once, on first access, and then served from the cache.
					return _CachedGroups ?? (_CachedGroups = _Match?.Groups?.OfType<Group>().Select(TranslateGroup).ToArray() ?? new BasicRegexGroup[0]);
				}
			}
		}

		class FastMatchWrapper : IRegexMatch
		{
			public FastMatchWrapper(bool success, BasicRegexGroup[] groups)
			{
				Success = success;
				Groups = groups;
			}
			public bool Success { get; }
			public BasicRegexGroup[] Groups { get; }
		}

		public virtual bool IsMatch(string s)
		{
			using (ProfilerHandle?.LogTime(s, false))
			{
				if (s == null)
					s = "";
				if (!HintMatches(s))
					return false;

				if (_NativeRegex != null)
					return _NativeRegex.IsMatch(s ?? "");
				return _ManagedRegex?.IsMatch(s ?? "") ?? false;
			}
		}
	}

	/// <summary>
	/// Sums the wall-clock time of Match and IsMatch calls per regex name.
	/// </summary>
	public class RegexProfiler
	{
		Dictionary<string, RegexRecord> _PerformanceData = new Dictionary<string, RegexRecord>();

		public RegexRecord[] AllRecords => _PerformanceData.Values.ToArray();

		internal class Handle
		{
			public RegexProfiler Profiler;
			public string Name;

			/// <summary>
			/// The returned scope starts timing when it is created and adds the elapsed time to the
			/// profiler when it is disposed.
			/// </summary>
			public IDisposable LogTime(string s, bool fullMatch)
			{
				return new Scope(Profiler, Name, s, fullMatch);
			}
		}

		public class RegexRecord
		{
			public string RegexName;
			public TimeSpan MatchTime, IsMatchTime;
			public TimeSpan TotalTime => MatchTime + IsMatchTime;
			internal void AddTime(TimeSpan timeSpan, bool fullMatch)
			{
				if (fullMatch)
					MatchTime += timeSpan;
				else
					IsMatchTime += timeSpan;
			}

			public override string ToString()
			{
				// Example output: "Name: 15 msec (5 + 10)", where 5 is the IsMatch time and 10 is
				// the Match time.
				return string.Format("{0}: {1:f0} msec ({2:f0} + {3:f0})", RegexName, TotalTime.TotalMilliseconds, IsMatchTime.TotalMilliseconds, MatchTime.TotalMilliseconds);
			}
		}

		void AddTime(string regex, bool fullMatch, TimeSpan timeSpan)
		{
			// Locked because profiled regexes may be called from several threads at once.
			lock (_PerformanceData)
				_PerformanceData.GetOrInsert(regex, a => new RegexRecord { RegexName = a }).AddTime(timeSpan, fullMatch);
		}

		public void ProfileRegex(SerializableRegex rx, string name)
		{
			// From now on, calls on rx are timed under name.
			rx.ProfilerHandle = new Handle { Profiler = this, Name = name };
		}

		class Scope : IDisposable
		{
			RegexProfiler Profiler;
			string RegexName;
			bool FullMatch;
			public Scope(RegexProfiler profiler, string regexName, string s, bool fullMatch)
			{
				Profiler = profiler;
				RegexName = regexName;
				FullMatch = fullMatch;
			}

			/// <summary>
			/// Set when the scope is constructed, just before the regex runs, using local
			/// DateTime.Now.
			/// </summary>
			DateTime _Start = DateTime.Now;

			public void Dispose()
			{
				Profiler.AddTime(RegexName, FullMatch, DateTime.Now - _Start);
			}
		}
	}
	public class SerializableRegexNocase : SerializableRegex
	{
		public SerializableRegexNocase()
		{
			// Set in the constructor so that it is already true when ReadXml builds the regex.
			IsCaseInsensitive = true;
		}
	}
	public class SerializableRegexNocaseWithIndex : SerializableRegexNocase
	{
		public int PrimaryIndex;
		public override void ReadXml(XmlReader reader)
		{
			// The attribute is required: int.Parse throws when it is missing or not an integer. It
			// is read before base.ReadXml consumes the element.
			PrimaryIndex = int.Parse(reader.GetAttribute("PrimaryIndex"));
			base.ReadXml(reader);
		}
	}
	public class SerializableCompiledRegex : SerializableRegex
	{
	}
	public class SerializableCompiledRegexWithIndex : SerializableCompiledRegex
	{
		public int PrimaryIndex;
		public override void ReadXml(XmlReader reader)
		{
			// Same as the Nocase variant: the attribute is required and is read before the base
			// consumes the element.
			PrimaryIndex = int.Parse(reader.GetAttribute("PrimaryIndex"));
			base.ReadXml(reader);
		}
	}
}
