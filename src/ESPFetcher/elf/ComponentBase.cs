/// <summary>
/// Abstract base type with only a protected parameterless constructor and no members.
/// </summary>
public abstract class ComponentBase
{
    protected ComponentBase()
    {
    }
}
