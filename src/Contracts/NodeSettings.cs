// IProjectNode.Settings (Interop.cs): the per-line settings slot of the editor's view lines; nothing reads its members.
public class NodeSettings
{
}
