/*
 * Adds up elapsed time per name. Attach gives a regex a factory whose Begin opens a TimingScope.
 * Disposing the scope adds the span from its creation to the Dispose call into that name's entry,
 * as self time when primary and as child time otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using MeldeTia;

public class Profiler
{
	public ProfilerEntry[] Entries {get {return _timings.Values.ToArray();}}
	private Dictionary<string, ProfilerEntry> _timings=new Dictionary<string, ProfilerEntry>();

	void Add(string name, bool primary, TimeSpan span)
	{
		// The lock serializes creating and updating entries when scopes end on several threads.
		lock (_timings)
			_timings.GetOrInsert(name, n=>new ProfilerEntry() {Name=n}).Add(span, primary);
	}
	
	private class TimingScope : IDisposable
	{
		Profiler _profiler;
		string _name;
		bool _primary;
		/// <summary>
		/// The start is taken when the scope is constructed, so the measured span runs from Begin
		/// to Dispose.
		/// </summary>
		DateTime _started=DateTime.Now;
		public TimingScope(Profiler profiler, string name, string details, bool primary)
		{
			_profiler=profiler;
			_name=name;
			_primary=primary;
		}
		public void Dispose()
		{
			_profiler.Add(_name, _primary, DateTime.Now-_started);
		}
	}

	public void Attach(SerializableRegex regex, string primaryNameName)
	{
		regex.ProfilerHandle=new ProfilerScopeFactory() {Owner=this, Key=primaryNameName};
	}

	public class ProfilerEntry
	{
		public string Name;
		public TimeSpan SelfTime, ChildTime;
		public TimeSpan TotalTime {get {return SelfTime+ChildTime;}}
		internal void Add(TimeSpan span, bool primary)
		{
			if (primary)
				SelfTime+=span;
			else
				ChildTime+=span;
		}
		public override string ToString()
		{
			// Prints the total, then child time, then self time. Example: self 30 ms and child 70
			// ms give "x: 100 msec (70 + 30)".
			return string.Format("{0}: {1:f0} msec ({2:f0} + {3:f0})", Name, TotalTime.TotalMilliseconds, ChildTime.TotalMilliseconds, SelfTime.TotalMilliseconds);
		}
	}

	internal class ProfilerScopeFactory
	{
		public Profiler Owner;
		public string Key;
		public IDisposable Begin(string secondary, bool primary)
		{
			return new TimingScope(Owner, Key, secondary, primary);
		}
	}
}
