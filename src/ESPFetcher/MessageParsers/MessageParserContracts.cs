using ZalmeZa.Commands;

/// <summary>Recognises the first line of a compiler message and returns a matcher that collects the message (ParserPipeline orders them by Order, lowest first).</summary>
public interface ISymbolLookup
{
    int Order { get; }
    /// <summary>
    /// Returns null when the line does not start a message. The command may be of any kind, not
    /// only a compiler command.
    /// </summary>
    IExpressionParser2 Find(string text, ICommandParser command);
}

/// <summary>A command line seen in the build output (the tool that produces the messages that follow).</summary>
public interface ICommandParser
{
    VisibilityState TryParse(string text, out CommandLineAction action);
}
