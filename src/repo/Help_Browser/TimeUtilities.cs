/*
 * Gives age checks and English "... ago" text for elapsed time, both measured against local
 * DateTime.Now.
 */
using System;

public static class DateTimeExtensions2
{
	public static bool IsOlderThan(this DateTime date, double timeoutInMillisecs)
	{
		var now = DateTime.Now;
		// Returns true once exactly the timeout has passed; a date in the future gives a negative
		// span.
		return (now - date).TotalMilliseconds >= timeoutInMillisecs;
	}
}

public static class RelativeTime
{
	public static string ToRelativeString(DateTime start)
	{
		// MinValue is treated as unset and gives an empty string.
		if (start == DateTime.MinValue)
			return "";

		// Rounds to the nearest second, so 0.4 s, or any future time, gives "now". Each larger
		// unit then truncates.
		int timeDistanceInSeconds = (int)Math.Round((DateTime.Now - start).TotalSeconds);
		const string marker = " ago";
		if (timeDistanceInSeconds < 1)
			return "now";
		if (timeDistanceInSeconds == 1)
			return "1 second" + marker;
		if (timeDistanceInSeconds < 60)
			return string.Format("{0} seconds{1}", timeDistanceInSeconds, marker);
		// Example: 7260 seconds is 121 minutes, which is 2 hours, giving "2 hours ago".
		int timeDistanceInMinutes = timeDistanceInSeconds / 60;
		if (timeDistanceInMinutes == 1)
			return string.Format("{0} minute{1}", timeDistanceInMinutes, marker);
		if (timeDistanceInMinutes < 60)
			return string.Format("{0} minutes{1}", timeDistanceInMinutes, marker);
		int timeDistanceInHours = timeDistanceInMinutes / 60;
		if (timeDistanceInHours == 1)
			return string.Format("{0} hour{1}", timeDistanceInHours, marker);
		if (timeDistanceInHours < 24)
			return string.Format("{0} hours{1}", timeDistanceInHours, marker);
		int timeDistanceInDays = timeDistanceInHours / 24;
		if (timeDistanceInDays == 1)
			return string.Format("{0} day{1}", timeDistanceInDays, marker);
		if (timeDistanceInDays < 30)
			return string.Format("{0} days{1}", timeDistanceInDays, marker);
		// A month counts as 30 days; the year count divides days by 365.
		int timeDistanceInMonths = timeDistanceInDays / 30;
		if (timeDistanceInMonths == 1)
			return string.Format("{0} month{1}", timeDistanceInMonths, marker);
		if (timeDistanceInMonths < 12)
			return string.Format("{0} months{1}", timeDistanceInMonths, marker);
		return string.Format("{0} years{1}", timeDistanceInDays / 365, marker);
	}
}
