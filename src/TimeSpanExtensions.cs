/*
 * Rounds the seconds elapsed since time and picks a phrase. Example: 89.6 s rounds to 90 and gives
 * "1 minute ago", while 119.6 s gives "2 minutes ago". Times in the future give "now".
 */
using System;

public static class TimeAgoFormatter
{
	public static string ToTimeAgo(DateTime time)
	{
		TimeSpan span=DateTime.Now - time;
		int total = (int) Math.Round(span.TotalSeconds);
		if (total < 1)
			return "now";
		else if (total == 1)
			return "1 second ago";
		else if (total < 60)
			return string.Format("{0} seconds ago", total);
		else if ((total / 60) == 1)
			return string.Format("{0} minute ago", total / 60);
		else
			return string.Format("{0} minutes ago", total/60);
	}
}
