using System;

public static class DateTimeExtensions
{
	/// <summary>Seconds since 1970-01-01 UTC (an unspecified time counts as local).</summary>
	public static int ToUnixSeconds(this DateTime date)
	{
		return (int)(date.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
	}
}
