using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using MeldeTia;
using ZalmeZa.Commands;
using ZalmeZa.Parsing.BuildLog;

/// <summary>Matchers for GCC and Clang output (arm-none-eabi-gcc, gcc, g++, clang...).</summary>
public static class GccOutputParsers
{
    public static ExtensionSet CreateExtensionSet()
    {
        return new ExtensionSet(new ISymbolLookup[] { new GccMessageLookup() }, new IStringParser[] { new GccCommandLineParser() });
    }

    /// <summary>
    /// The command may be quoted so that it can contain spaces, and the unquoted form accepts any
    /// prefix, so "arm-none-eabi-gcc" matches. An optional "-12"-style version suffix and ".exe"
    /// are allowed. Everything after the first run of whitespace is the argument string.
    /// </summary>
    internal static readonly Regex CompilerInvocation = new Regex(@"^\s*(?<cmd>""[^""]*(gcc|g\+\+|clang|clang\+\+|c\+\+|cc)(-[0-9.]+)?(\.exe)?""|\S*(gcc|g\+\+|clang|clang\+\+|c\+\+|cc)(-[0-9.]+)?(\.exe)?)\s+(?<args>.*)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches "make[2]: Entering directory '/x'". The opening quote may be a backtick or a
    /// straight quote.
    /// </summary>
    static readonly Regex MakeDirectory = new Regex(@"^\S*make(\[[0-9]+\])?: (?<step>Entering|Leaving) directory [`'""](?<dir>.*)['""]\s*$");

    public class GccCommandLineParser : IStringParser
    {
        /// <summary>
        /// Nested make invocations push their directories, so the top of the stack is always the
        /// directory of the innermost make still running.
        /// </summary>
        readonly Stack<string> _Directories = new Stack<string>();

        public int Length => 10;

        public ICommandParser Parse(string text, ref TextHolder holder)
        {
            var m = MakeDirectory.Match(text);
            if (m.Success)
            {
                // TryPop keeps a "Leaving" line with no matching "Entering" from throwing.
                if (m.Groups["step"].Value == "Leaving")
                    _Directories.TryPop(out _);
                else
                    _Directories.Push(m.Groups["dir"].Value);
                // TryPeek leaves holder.Text null once the stack is empty, so later commands get
                // no working directory.
                _Directories.TryPeek(out holder.Text);
                return null;
            }

            // The command takes the directory current at this line; later make lines do not change
            // it.
            if (CompilerInvocation.IsMatch(text))
                return new CompilerCommand(holder.Text);
            return null;
        }
    }

    public class CompilerCommand : ICommandParser
    {
        public readonly string WorkingDirectory;

        public CompilerCommand(string workingDirectory)
        {
            WorkingDirectory = workingDirectory;
        }

        public VisibilityState TryParse(string text, out CommandLineAction action)
        {
            action = null;
            var m = CompilerInvocation.Match(text);
            if (!m.Success)
                return MakeDirectory.IsMatch(text) ? VisibilityState.Expanded : VisibilityState.Collapsed;  // make's directory line ends the command's output
            // A quoted command loses its quotes here, while the arguments are passed on untouched.
            action = new CommandLineAction { Command = m.Groups["cmd"].Value.Trim('"'), Arguments = m.Groups["args"].Value, WorkingDirectory = WorkingDirectory };
            return VisibilityState.Expanded;
        }
    }

    public class GccMessageLookup : ISymbolLookup
    {
        public int Order => 10;

        public IExpressionParser2 Find(string text, ICommandParser command)
        {
            // Only these three line kinds can open a message. "required from" and excerpt lines
            // are accepted only by a matcher that is already running.
            if (GccMessageMatcher.Starts(text))
                return new GccMessageMatcher((command as CompilerCommand)?.WorkingDirectory);
            return null;
        }
    }

    /// <summary>Collects one message: "In file included from" / "In function" / "In instantiation of" and
    /// "required from" lines before it, the file:line:col: error|warning|note: line, then its notes, "required from"
    /// lines and the source excerpt lines.</summary>
    public class GccMessageMatcher : IExpressionParser2
    {
        /// <summary>
        /// The first line reads "In file included from a.h:3:" and continuation lines start with
        /// spaces before "from". A line ends in ',' when more includes follow and in ':' on the
        /// last one.
        /// </summary>
        static readonly Regex IncludedFrom = new Regex(@"^(In file included| +) from (?<file>.+?):(?<line>[0-9]+)(:(?<col>[0-9]+))?[:,]$");
        /// <summary>
        /// Accepts both ASCII quotes and the typographic quotes GCC uses in UTF-8 locales.
        /// </summary>
        static readonly Regex InFunction = new Regex(@"^(?<file>.+?): (?<what>(In [a-z ]+ ['‘](?<name>.*)['’])|At top level|At global scope):$");
        /// <summary>
        /// The text group is lazy so that a trailing " [-Wunused]" goes to the code group instead
        /// of the message text.
        /// </summary>
        static readonly Regex Message = new Regex(@"^(?<file>.+?):(?<line>[0-9]+):((?<col>[0-9]+):)? (?<kind>fatal error|error|warning|note): (?<text>.*?)( \[(?<code>-W[^\]]+)\])?$");
        static readonly Regex RequiredFrom = new Regex(@"^(?<file>.+?):(?<line>[0-9]+):((?<col>[0-9]+):)? +(required|instantiated) from (?<text>.*)$");
        /// <summary>
        /// Matches the source excerpt ("  12 | x = 1;") and the caret line below it ("     |   ^").
        /// </summary>
        static readonly Regex Excerpt = new Regex(@"^ *[0-9]* \|");

        readonly string _Directory;
        RelatedLocations _Related;
        bool _HasMessage;
        BuildMessage _Message;

        public GccMessageMatcher(string directory)
        {
            _Directory = directory;
        }

        public static bool Starts(string text) => IncludedFrom.IsMatch(text) || InFunction.IsMatch(text) || Message.IsMatch(text);

        FileLocation2 MakeLocation(Match m, IPathResolver3 resolver)
        {
            string file = m.Groups["file"].Value;
            // Relative file names are taken relative to the make directory that was current when
            // the compiler ran.
            if (_Directory != null && !Path.IsPathRooted(file))
                file = Path.Combine(_Directory, file);
            int.TryParse(m.Groups["line"].Value, out int line);
            int.TryParse(m.Groups["col"].Value, out int col);
            return new FileLocation2(resolver.Resolve(file), line > 0 ? line - 1 : 0, col > 0 ? col - 1 : 0);
        }

        /// <summary>
        /// A group that did not match gets length 0, so a message without a column has an empty
        /// column span.
        /// </summary>
        static BasicRegexGroup ToGroup(Group g) => new BasicRegexGroup { Value = g.Value, Index = g.Index, Length = g.Success ? g.Length : 0 };

        static LexicalToken MakeToken(string text, SortOrder2 kind, FileLocation2 location, Match m)
        {
            var groups = new[] { ToGroup(m.Groups["file"]), ToGroup(m.Groups["line"]), ToGroup(m.Groups["col"]) };
            return new LexicalToken(text, kind, location, groups, 0, 2);
        }

        /// <summary>
        /// Token severity comes from the same mapping BuildMessage uses, so highlighting agrees
        /// with the message list.
        /// </summary>
        static SortOrder2 SeverityOf(ParsedBuildMessageType type) => new BuildMessage { Type = type }.Severity;

        public ClipboardFormats Parse(string text, ref RelatedLocations locations, IPathResolver3 resolver, ref string error, out LexicalToken token, out int position)
        {
            token = default(LexicalToken);
            position = 0;
            // The lists are created on the first call and handed out through locations. Later
            // calls keep adding to the same lists.
            if (_Related == null)
                locations = _Related = new RelatedLocations { Locations = new List<FileLocation2>(), Notes = new List<ContextNote>() };

            Match m = IncludedFrom.Match(text);
            if (m.Success)
            {
                // Context lines seen after the main line belong to the next message, so returning
                // None ends this one.
                if (_HasMessage)
                    return ClipboardFormats.None;
                var location = MakeLocation(m, resolver);
                _Related.Locations.Add(location);
                token = MakeToken(text, SortOrder2.None, location, m);
                return ClipboardFormats.Text;
            }

            m = InFunction.Match(text);
            if (m.Success)
            {
                if (_HasMessage)
                    return ClipboardFormats.None;
                var location = MakeLocation(m, resolver);
                _Related.Notes.Add(new ContextNote { Kind = Priority.High, Location = location, Name = m.Groups["name"].Success ? m.Groups["name"].Value : m.Groups["what"].Value, Symbol = m.Groups["what"].Value });
                token = MakeToken(text, SortOrder2.None, location, m);
                return ClipboardFormats.Text;
            }

            m = Message.Match(text);
            if (m.Success)
            {
                var location = MakeLocation(m, resolver);
                string kind = m.Groups["kind"].Value;
                // Anything other than "note" or "warning", including "fatal error", counts as an
                // error.
                var type = kind == "note" ? ParsedBuildMessageType.Note : kind == "warning" ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
                // A note after the main line is attached to it, and a second error or warning ends
                // the message. A note seen first becomes the message itself.
                if (type == ParsedBuildMessageType.Note && _HasMessage)
                    _Related.Notes.Add(new ContextNote { Kind = Priority.None, Location = location, Name = m.Groups["text"].Value, Symbol = kind });
                else if (_HasMessage)
                    return ClipboardFormats.None;
                else
                {
                    _HasMessage = true;
                    _Message = new BuildMessage { Type = type, Category = kind, Message = m.Groups["text"].Value, Code = m.Groups["code"].Success ? m.Groups["code"].Value : null, Location = location };
                }
                token = MakeToken(text, SeverityOf(type), location, m);
                return ClipboardFormats.Text;
            }

            m = RequiredFrom.Match(text);
            if (m.Success)
            {
                var location = MakeLocation(m, resolver);
                _Related.Notes.Add(new ContextNote { Kind = Priority.Low, Location = location, Name = m.Groups["text"].Value });
                token = MakeToken(text, SortOrder2.None, location, m);
                return ClipboardFormats.Text;
            }

            // Excerpt lines are claimed only after the main line, so a stray "|" line cannot start
            // or extend a message without one.
            if (_HasMessage && Excerpt.IsMatch(text))
                return ClipboardFormats.Text;
            return ClipboardFormats.None;
        }

        public BuildMessage Compile(bool optimize)
        {
            var result = _Message;
            // When only context lines were collected, the result is reported as a note.
            if (!_HasMessage)
                result.Type = ParsedBuildMessageType.Note;
            // _Related is still null if Parse was never called.
            result.Locations = _Related?.Locations.ToArray();
            result.Notes = _Related?.Notes.ToArray();
            return result;
        }
    }
}
