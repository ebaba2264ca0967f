using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Text that arrives in pieces (the output of a running tool): a subscriber gets the text so far, then each new
/// piece as it is appended (DocumentController shows it in a read-only editor).
/// </summary>
public class OutputBuffer
{
    private readonly StringBuilder text = new StringBuilder();
    private readonly List<PairHandler<OutputBuffer, string>> subscribers = new List<PairHandler<OutputBuffer, string>>();

    public string Text
    {
        get
        {
            lock (text)
                return text.ToString();
        }
    }

    public void Append(string piece)
    {
        if (string.IsNullOrEmpty(piece))
            return;
        PairHandler<OutputBuffer, string>[] handlers;
        lock (text)
        {
            text.Append(piece);
            handlers = subscribers.ToArray();
        }
        foreach (var handler in handlers)
            handler(this, piece);
    }

    public IDisposable Subscribe(PairHandler<OutputBuffer, string> handler)
    {
        lock (text)
        {
            subscribers.Add(handler);
            if (text.Length > 0)
                handler(this, text.ToString());	// under the lock: a piece appended meanwhile comes after it
        }
        return new ActionDisposable(() =>
        {
            lock (text)
                subscribers.Remove(handler);
        });
    }
}
