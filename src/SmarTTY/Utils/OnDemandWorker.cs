/*
 * Runs queued delegates on a background thread that starts only when work is enqueued and exits
 * once the queue is empty. Enqueue and WorkerLoop share workQueue and workerThread under syncLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class OnDemandWorker : IDisposable {
	protected Queue<ThreadStart> workQueue = new Queue<ThreadStart>();
	protected object syncLock = new object();

	private Thread workerThread;
	private bool shuttingDown;

	public OnDemandWorker() {
	}

	protected virtual void WorkerLoop() {
		ThreadStart work;

		for (; ; ) {
			lock (syncLock) {
				// Clearing workerThread under the same lock Enqueue takes means any later item
				// starts a new thread instead of waiting unrun.
				if (workQueue.Count == 0 || shuttingDown) {
					workerThread = null;
					break;
				}
				work = workQueue.Dequeue();
			}
			if (work != null) {
				// Exceptions from a work item are swallowed so the loop continues with the next
				// item.
				try {
					work();
				} catch (Exception) {
				}
			}
		}
	}

	public void Enqueue(ThreadStart workItem) {
		if (workItem == null) {
			throw new ArgumentException("workItem");
		}

		lock (syncLock) {
			if (shuttingDown) {
				throw new InvalidOperationException("The on-demand worker thread object is being shut down");
			}

			workQueue.Enqueue(workItem);
			if (workerThread == null) {
				workerThread = new Thread(WorkerLoop);
				workerThread.Start();
			}
		}
	}

	public void Shutdown(int timeout = 500) {
		Thread t;
		lock (syncLock) {
			shuttingDown = true;
			t = workerThread;
		}

		// Items still queued are dropped once shuttingDown is set; a thread still running after
		// timeout milliseconds (500 by default) is aborted.
		if (t != null && !t.Join(timeout))
			t.Abort();
	}

	public void AbortWorker() {
		lock (syncLock) {
			if (workerThread != null) {
				Thread t = workerThread;
				workerThread = null;
				t.Abort();
			}
		}
	}

	public void Dispose() {
		Shutdown(500);
	}
}
