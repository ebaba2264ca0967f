/*
 * Feeds lines of build output through ordered matchers one call at a time and raises
 * ResultProduced with each finished build message and its text range. ResolveToken strips escape
 * sequences and lets the argument patterns update the held command. It then gives the line to the
 * open matcher, or finishes that matcher and searches the commands for a new one once it stops
 * claiming lines. The open matcher, its start, last offset and related locations are shared across
 * calls, so lines must come in order. A match still open after the last line is emitted only when
 * FinishActiveMatch is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Commands;
using ZalmeZa.Documents;

public class ParserPipeline
{
    ISymbolLookup[] _Commands;
    private IStringParser[] _ArgumentPatterns;
    ICommandParser _mostSuitableCommand;
    int _priority;
    TextHolder _process;
    private ActiveMatchState _state;

    public ParserPipeline(IEnumerable<ISymbolLookup> commands, IEnumerable<IStringParser> argumentPatterns, IPathResolver3 resolver)
    {
        // A null resolver falls back to one that wraps the raw path string in a DocumentPath.
        PathResolver = resolver ?? new DefaultPathResolver();
        // Commands are tried in ascending Order, and the first Find that returns a matcher wins.
        // Patterns are sorted by ascending Length, and StripCommand relies on that order.
        _Commands = commands.OrderBy(c => c.Order).ToArray();
        _ArgumentPatterns = argumentPatterns.OrderBy(c => c.Length).ToArray();
        _state = new ActiveMatchState();
    }

    public IPathResolver3 PathResolver
    { get; set; }

    public event Action<RangedMessage> ResultProduced;

    public LexicalToken ResolveToken(int position, string text, int? charoffset = null, IPathResolver3 resolver = null)
    {
        text = EscapeSequenceParser.RemoveEscapeSequences(text);
        // StripCommand runs before matching, so the command passed to Find already reflects this
        // line.
        StripCommand(text, out CommandLineAction action);
        string t = text;
        LexicalToken result;
        result = new LexicalToken();
        ClipboardFormats state = ClipboardFormats.None;
        int argumentSetindex = 0;
        IPathResolver3 r = resolver ?? PathResolver;
        if (_state.Matcher != null)
        {
            // The open match sees the line first; a Text flag in the returned state means it
            // claimed the line and stays open.
            state = _state.Matcher.Parse(text, ref _state.Related, r, ref t, out result, out argumentSetindex);
        }
        // Without the Text flag, the open match is compiled and emitted before a new one is
        // sought. Offset has not been updated yet, so the emitted range ends at the previous
        // line's offset.
        if((state & ClipboardFormats.Text) == 0)
        {
            if (_state.Matcher != null) FinishActiveMatch();
            foreach (ISymbolLookup c in _Commands)
            {
                IExpressionParser2 matcher = c.Find(text, _mostSuitableCommand);
                if (matcher != null)
                {
                    _state.Matcher = matcher;
                    _state.Provider = c;
                    // Position becomes the start of the range emitted when this match finishes.
                    _state.Position = position;
                    break;
                }
            }
            
            if (_state.Matcher != null)
            {
                state = _state.Matcher.Parse(text, ref _state.Related, r, ref t, out result, out argumentSetindex);
                // A new matcher that does not claim its own first line is dropped without
                // compiling, so nothing is emitted for it.
                if ((state & ClipboardFormats.Text) == 0) _state.Matcher = null;
            }
            else
                result = new LexicalToken();
        }
        // A default token has null Text; it is replaced by a token holding the cleaned line.
        if(result.Text == null) result = new LexicalToken(text);
        // Offset is set after matching, so it holds the offset of the last line handled;
        // charoffset overrides position when it is given.
        _state.Offset = charoffset ?? position;
        // An Html flag closes the match right after this line, and this line is included in its
        // range.
        if ((state & ClipboardFormats.Html) != 0) FinishActiveMatch();

        return result;
    }
    public void FinishActiveMatch()
    {
        // Compiles the match and emits the range Position..Offset, then clears the matcher and
        // start so the next line begins a fresh search.
        if (_state.Matcher == null) return;
        BuildMessage result = _state.Matcher.Compile(true);
        ResultProduced?.Invoke(new RangedMessage(result, new TextRange(_state.Position, _state.Offset)));
        _state.Matcher = null; _state.Position = 0;
    }


    void StripCommand(string text,out CommandLineAction action)
    {
        action = null;
        // A held command whose TryParse reports Expanded on this line is released, and its
        // priority is reset to zero.
        if (_mostSuitableCommand?.TryParse(text, out action) == VisibilityState.Expanded)
        {
            _mostSuitableCommand = null;
            _priority = 0;
        }
        foreach (IStringParser c in _ArgumentPatterns)
        {
            // A pattern is tried only when no command is held or the pattern is longer than the
            // held priority. Example: with held priority 5 and pattern lengths 3, 5 and 8, only
            // the length-8 pattern is tried.
            if (_mostSuitableCommand == null || c.Length > _priority)
            {
                // _process is passed by reference and carries pattern state from one line to the
                // next.
                ICommandParser parser = c.Parse(text, ref _process);
                // A parser is kept only if its TryParse reports Expanded, and the pattern's length
                // becomes the new priority. A later, longer pattern can still replace it on the
                // same line.
                if (parser != null)
                    if (parser.TryParse(text, out action) != VisibilityState.Expanded) parser = null;
                if (parser != null)
                {
                    _mostSuitableCommand = parser;
                    _priority = c.Length;
                }
            }
        }
    }

    private class DefaultPathResolver : IPathResolver3
    {
        public DocumentPath Resolve(string path)
        {
            return new DocumentPath(path);
        }
    }

    /// <summary>
    /// Position is the start given when the match opened, and Offset is the offset of the last line
    /// handled.
    /// </summary>
    private struct ActiveMatchState
    {
        public IExpressionParser2 Matcher;
        public ISymbolLookup Provider;
        public RelatedLocations Related;
        public int Position;
        public int Offset;
    }
}
