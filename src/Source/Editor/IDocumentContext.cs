/// <summary>What an inline editor element belongs to (a quick-action attachment, an item list); the elements only carry it.</summary>
public interface IDocumentContext
{
}
