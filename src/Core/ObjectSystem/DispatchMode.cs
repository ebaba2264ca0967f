/// <summary>How a command invocation is dispatched to its target (<see cref="CommandExtensions.CreateInvocation"/>).</summary>
public enum DispatchMode
{
    Default,
}
