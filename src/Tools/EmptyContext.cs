/// <summary>
/// Has no state and no members beyond an empty public constructor.
/// </summary>
public class EmptyContext
{
    public EmptyContext()
    {
    }
}
