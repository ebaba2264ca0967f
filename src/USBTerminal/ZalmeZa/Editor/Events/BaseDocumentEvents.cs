using System;

/// <summary>
/// Handlers read Payload, and for save events they also write to it.
/// </summary>
public abstract class DocumentEventArgs : EventArgs
{
    public readonly MatchSource Payload;
    protected DocumentEventArgs(MatchSource payload)
    {
        Payload = payload;
    }
}

public abstract class ItemEventArgs : DocumentEventArgs
{
    public readonly IEditRequestor Document;
    public readonly EditTranslation Context;

    public ItemEventArgs(IEditRequestor document, EditTranslation context, MatchSource payload)
        : base(payload)
    {
        Document = document;
        Context = context;
    }
}

public sealed class OpenEventArgs : ItemEventArgs
{
    public OpenEventArgs(IEditRequestor document, EditTranslation context, MatchSource payload)
        : base(document, context, payload)
    {
    }
}

public sealed class ConfirmEventArgs : ItemEventArgs
{
    /// <summary>
    /// Defaults to false until a handler sets it.
    /// </summary>
    public bool Accepted { get; set; }

    public ConfirmEventArgs(IEditRequestor document, EditTranslation context, MatchSource payload)
        : base(document, context, payload)
    {
    }
}

public class SaveStateEventArgs : DocumentEventArgs
{
    public SaveStateEventArgs(MatchSource payload)
        : base(payload)
    {
    }
}

public class RestoreStateEventArgs : DocumentEventArgs
{
    public RestoreStateEventArgs(MatchSource payload)
        : base(payload)
    {
    }
}
