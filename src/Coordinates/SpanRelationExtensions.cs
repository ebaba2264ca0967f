/// <summary>
/// Interprets TextRange2.GetRelation results. Seven and Eight count as overlapping. None, One,
/// Three and Four are the touching or disjoint cases, so they do not count as intersecting.
/// </summary>
public static class SpanRelationExtensions
{
	public static bool IsOverlapping(this Count8 relation)
	{
		return relation == Count8.Seven || relation == Count8.Eight;
	}
	public static bool IsIntersecting(this Count8 relation)
	{
		switch (relation)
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
