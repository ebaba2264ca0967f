// Pending (H6): minimal version of the H1 type. Its implementers (theme brush/font entries, PresentationRuleResolver field images)
// are value entries of a settings tree, the role IValueEntry has in DynamicSettings.cs, so it derives from IValueEntry:
// ChunkHostBase.SubtreeSync saves and loads them like the reflected fields.
public interface IComponentModel : IValueEntry
{
}
