using System;

/// <summary>What a completion item stands for: an entity kind (an enum value picking its icon) and optionally its access kind.</summary>
public struct CompletionKind
{
    public readonly Enum ObjectKind;
    public readonly Enum AccessKind;

    public CompletionKind(Enum objectKind, Enum accessKind = null)
    {
        ObjectKind = objectKind;
        AccessKind = accessKind;
    }

    public bool HasLanguageEntityKind => ObjectKind != null;

    public override string ToString() => AccessKind == null ? ObjectKind?.ToString() : $"{ObjectKind} ({AccessKind})";
}

/// <summary>How a completion item is drawn: Bold/Italic text, Underline and Strike pick the green and yellow overlay icons.</summary>
[Flags]
public enum RenderFlags
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strike = 8,
}
