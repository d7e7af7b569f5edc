/*
 * Measures wall-clock time since construction by subtracting the captured DateTime.Now from the
 * current time on every read.
 */
using System;

public class ElapsedTimer
{
	public readonly DateTime StartTime = DateTime.Now;

	public ElapsedTimer()
	{
	}

	public TimeSpan Elapsed { get { return DateTime.Now - StartTime; } }
	public double ElapsedMilliseconds { get { return Elapsed.TotalMilliseconds; } }
	public double ElapsedSeconds { get { return Elapsed.TotalSeconds; } }
}
