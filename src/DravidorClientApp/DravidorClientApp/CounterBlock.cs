// The size a presentation geometry is scaled to (PresentationRuleCache.GetPresentation): Count = its height in pixels.
public struct CounterBlock
{
	public int Count;
}
