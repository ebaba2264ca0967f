/// <summary>Priority of a subscription to <see cref="ItemGroup.Subscriptions"/> (PriorityEventSource calls lower values first).</summary>
public enum ToggleState3 : int
{
	Off = 0,
	On = 1,
}
