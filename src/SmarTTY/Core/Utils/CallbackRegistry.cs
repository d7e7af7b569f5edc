/*
 * Collects callbacks until a single Complete call hands them all back and closes the registry.
 * Subscribe returns a disposable handle that removes its callback early. Once the registry is
 * completed, Subscribe returns null so the caller can run the callback itself. Subscribe, Dispose
 * and Complete all lock on the item set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class CallbackRegistry<CallbackType>
{
	/// <summary>
	/// Adds a new callback to the queue and returns an idisposable that can remove it from the queue
	/// </summary>
	public IDisposable Subscribe(CallbackType callback)
	{
		lock (_Items)
		{
			// Null is the signal that completion has already happened.
			if (IsCompleted)
				return null;
			var entry = new Registration(this, callback);
			_Items.Add(entry);
			return entry;
		}
	}

	HashSet<Registration> _Items = new HashSet<Registration>();
	bool IsCompleted;
	class Registration : IDisposable
	{
		CallbackRegistry<CallbackType> _Owner;
		public Registration(CallbackRegistry<CallbackType> owner, CallbackType value)
		{
			_Owner = owner;
			Callback = value;
		}
		public readonly CallbackType Callback;

		public void Dispose()
		{
			lock (_Owner._Items)
			{
				_Owner._Items.Remove(this);
			}
		}
	}

	public CallbackType[] Complete()
	{
		// Complete may run only once; a second call throws.
		if (IsCompleted)
			throw new Exception("The operation has already been reported completed");
		lock (_Items)
		{
			IsCompleted = true;
			var res = _Items.ArraySelect(x => x.Callback);
			_Items.Clear();
			return res;
		}
	}
}
