/// <summary>
/// A state type that adds nothing of its own, shared through the static Instance field.
/// </summary>
public class EmptyState : StateBase
{
    public static EmptyState Instance = new EmptyState();
}
