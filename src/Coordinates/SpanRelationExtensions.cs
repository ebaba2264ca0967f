public static class SpanRelationExtensions
{
	public static bool IsOverlapping(this Count8 rrp)
	{
		return rrp == Count8.Seven || rrp == Count8.Eight;
	}
	public static bool IsIntersecting(this Count8 sp)
	{
		switch (sp)
		{
			case Count8.None:
			case Count8.One:
			case Count8.Three:
			case Count8.Four:
				return false;
			default:
				return true;
		}
	}
}
