/*
 * Runs queued delegates one at a time, in FIFO order, on a single thread that the constructor
 * starts. Enqueue adds an item under queueLock and then releases the semaphore once, so the
 * semaphore count matches the queue length. WorkerLoop waits on the semaphore, dequeues under the
 * same lock and runs the item. An exception from an item goes to the ErrorOccurred handlers and
 * the loop carries on. A null item, queued by EnqueueStop or Dispose, ends the loop once the items
 * before it have run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class BackgroundWorker : IDisposable
{
	private Thread workerThread;

	private Action<Exception> errorOccurred;

	protected Queue<ThreadStart> pending = new Queue<ThreadStart>();

	protected object queueLock = new object();

	protected Semaphore signal = new Semaphore(0, int.MaxValue);

	public event Action<Exception> ErrorOccurred
	{
		// Adds the handler without a lock: the CompareExchange is retried until no other thread
		// has replaced the delegate between the read and the write. Remove works the same way.
		add
		{
			Action<Exception> action = this.errorOccurred;
			Action<Exception> action2;
			do
			{
				action2 = action;
				Action<Exception> value2 = (Action<Exception>)Delegate.Combine(action2, value);
				action = Interlocked.CompareExchange(ref this.errorOccurred, value2, action2);
			}
			while ((object)action != action2);
		}
		remove
		{
			Action<Exception> action = this.errorOccurred;
			Action<Exception> action2;
			do
			{
				action2 = action;
				Action<Exception> value2 = (Action<Exception>)Delegate.Remove(action2, value);
				action = Interlocked.CompareExchange(ref this.errorOccurred, value2, action2);
			}
			while ((object)action != action2);
		}
	}

	public BackgroundWorker()
	{
		this.workerThread = new Thread(WorkerLoop);
		this.workerThread.Start();
	}

	protected virtual void WorkerLoop()
	{
		while (true)
		{
			this.signal.WaitOne();
			ThreadStart threadStart;
			object s = this.queueLock;
			var lockTaken = false;
			try
			{
				Monitor.Enter(s = this.queueLock, ref lockTaken);
				threadStart = this.pending.Dequeue();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(s);
				}
			}
			// Null is the stop marker, so items queued after it never run.
			if (threadStart == null)
			{
				break;
			}
			try
			{
				threadStart();
			}
			catch (Exception obj)
			{
				this.errorOccurred?.Invoke(obj);
			}
		}
	}

	public void Enqueue(ThreadStart work)
	{
		// A null item would be taken as the stop marker, so it is refused here.
		if (work == null)
		{
			throw new InvalidOperationException();
		}
		object s = this.queueLock;
		var lockTaken = false;
		try
		{
			Monitor.Enter(s = this.queueLock, ref lockTaken);
			this.pending.Enqueue(work);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(s);
			}
		}
		this.signal.Release();
	}

	public void EnqueueStop()
	{
		object s = this.queueLock;
		var lockTaken = false;
		try
		{
			Monitor.Enter(s = this.queueLock, ref lockTaken);
			this.pending.Enqueue(null);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(s);
			}
		}
		this.signal.Release();
	}

	public void Abort()
	{
		this.workerThread.Abort();
	}

	public void Dispose()
	{
		EnqueueStop();
	}
}

//The worker shared by all terminals of the main window (MainWindowController creates it, TerminalEmulator.UiDispatcher uses it)
public class IUiDispatcher : BackgroundWorker
{
}
