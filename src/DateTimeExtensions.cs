/*
 * Reports whether at least ms milliseconds have passed since time, measured against local
 * DateTime.Now.
 */
using System;

public static class DateTimeExtensions
{
	public static bool IsOlderThan(this DateTime time, double ms)
	{
		return (DateTime.Now-time).TotalMilliseconds >= ms;
	}
}
