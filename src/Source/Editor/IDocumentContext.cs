// Written by H11 for the editor's inline scopes (DocumentScope, PendingScope, ItemList2); OWNERS lists the name under H5:
// if H5 has one too, keep one of them.
/// <summary>What an inline editor element belongs to (a quick-action attachment, an item list); the elements only carry it.</summary>
public interface IDocumentContext
{
}
