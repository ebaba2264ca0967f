using System;

/// <summary>Level of a progress/log message (StagedTask, IOperationContext.ReportDebugLine).</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
}

/// <summary>Receives errors of a long-running job (e.g. loading an Eclipse project).</summary>
public interface ILogSink
{
    void WriteError(Exception exception, string message);
}

/// <summary>A log whose lines are tagged with a value of the enum <typeparamref name="T"/> (a channel or category).</summary>
public interface IEnumSink<T> where T : Enum
{
    void Report(T kind, string text);
}

/// <summary>Channels of the editor's diagnostic logs.</summary>
public enum FontStyle2
{
    Bold,
    Underline,
    Strike,
    Overline,
}

[Flags]
public enum SerializeOptions
{
    None = 0,
}

/// <summary>An activity opened by <see cref="ILogger.OpenActivity"/>; disposing it closes the activity.</summary>
public class LogEntry : IDisposable
{
    public readonly string Name;
    public readonly int Index;
    public readonly SerializeOptions Options;
    public readonly DateTime StartTime = DateTime.Now;
    public bool IsClosed { get; private set; }

    public LogEntry(string name, int index = -1, SerializeOptions options = SerializeOptions.None)
    {
        Name = name;
        Index = index;
        Options = options;
    }

    public void Dispose() => IsClosed = true;
}
