// Pending (H2 owns LogicalOverlayAdapter<>, OWNERS.md): the copy the scroll-bar markers (ScrollMarkers) need:
// ranges of lines per kind that an editor view hands out. Delete this file when H2's declaration is in.
public interface LogicalOverlayAdapter<T> : IHighlighter<T> where T : struct, System.Enum
{
}
