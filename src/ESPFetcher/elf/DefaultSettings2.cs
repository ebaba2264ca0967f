/// <summary>
/// Empty class whose only member is a public parameterless constructor.
/// </summary>
public class DefaultSettings2
{
    public DefaultSettings2()
    {
    }
}
