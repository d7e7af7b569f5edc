/*
 * Interlocked.Exchange takes the stored value and sets it to null in one step, so concurrent
 * callers dispose a given field at most once. DisposeReference ignores exceptions from Dispose.
 * The collection helpers do not catch them, so one failing element stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class SafeDispose : IDisposable
{
	Action _func;
	public SafeDispose(Action func)
	{ _func=func; }
	public void Dispose()
	{
		// A second call to Dispose finds null and does nothing.
		var f=Interlocked.Exchange(ref _func, null);
		if (f!=null) f();
	}

	public static void DisposeReference<_Ty>(ref _Ty t) where _Ty : class, IDisposable
	{
		var t2=Interlocked.Exchange(ref t, null);
		try {if (t2!=null) t2.Dispose();}
		catch {}
	}

	public static void DisposeCollection<_Ty, _Coll>(ref _Coll coll) where _Coll: class, IEnumerable<_Ty> where _Ty : class, IDisposable
	{
		var c=Interlocked.Exchange(ref coll, null);
		if (c!=null)
			foreach (_Ty e in c)
				if (e!=null) e.Dispose();
	}

	public static void DisposeArray<_Ty>(ref _Ty[] coll) where _Ty : class, IDisposable
	{
		var c=Interlocked.Exchange(ref coll, null);
		if (c!=null)
			foreach (_Ty e in c)
				if (e!=null) e.Dispose();
	}
}
