// Pending: copy of H2's declaration in Core/Shared/ContractDependentTypes.cs.pending (waits for ReadOptions in
// ESPFetcher.2.cs); the members DocumentChangeTracker (issue 11) uses. Delete when that file is compiled.
using System;
using ZalmeZa.Documents;

/// <summary>A document's state as the change tracker reports it. l24/p3i/cjf are the names the symbol index uses.</summary>
public struct DocumentInfo
{
    public readonly DocumentPath Path;
    /// <summary>Recursive = has unsaved changes, Hidden = open in a visible editor (see DocumentChangeTracker.TrackedDocument.Info).</summary>
    public readonly ReadOptions Options;
    public readonly DateTime LastChanged;

    public DocumentInfo(DocumentPath path, ReadOptions options, DateTime lastChanged)
    {
        Path = path;
        Options = options;
        LastChanged = lastChanged;
    }

    public DocumentPath l24 => Path;
    public DateTime p3i => LastChanged;
    public ReadOptions cjf => Options;
    /// <summary>True if the document has unsaved changes (its text differs from the file on disk).</summary>
    public bool lm8 => (Options & ReadOptions.Recursive) != 0;

    public override string ToString() => $"{Path} ({Options}, {LastChanged})";
}
