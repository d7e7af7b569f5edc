/*
 * Creating a transfer enqueues it under the _Queue lock, which starts a worker thread when none is
 * running. The worker runs transfers one at a time through Copy and records Completed, Failed or
 * Cancelled. Cancelling is cooperative: queued transfers are only marked, and running ones set a
 * flag that Copy checks. The lock guards the queue, _Worker and _Current. Disconnection makes the
 * worker wait, and Dispose wakes it with an empty queue so it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

//The queue of background SCP transfers of one session; a worker thread runs them one after another
public class FileTransferManager : IDisposable
{
	public enum TransferStatus
	{
		Queued,
		InProgress,
		Completed,
		Failed,
		Cancelled
	}

	public class Transfer
	{
		internal readonly FileTransferManager Manager;
		public readonly bool IsUpload;
		public readonly string LocalPath, RemotePath;
		internal readonly bool OpenWhenDone;
		/// <summary>
		/// Volatile because the worker writes the status while other threads read it.
		/// </summary>
		volatile TransferStatus _Status;
		internal volatile bool CancelRequested;
		/// <summary>
		/// The worker updates these as chunks are copied. TotalBytes is set again from the actual
		/// size when the copy starts.
		/// </summary>
		public long BytesDone, TotalBytes;
		public Exception Error { get; internal set; }

		internal Transfer(FileTransferManager manager, bool isUpload, string localPath, string remotePath, bool openWhenDone)
		{
			Manager = manager;
			IsUpload = isUpload;
			LocalPath = localPath;
			RemotePath = remotePath;
			OpenWhenDone = openWhenDone;
		}

		public TransferStatus Status { get => _Status; internal set => _Status = value; }

		public void Cancel() => Manager.Cancel(this);

		/// <summary>
		/// Re-queues the same object. Enqueue resets its error, progress and cancel flag.
		/// </summary>
		public void Retry()
		{
			if (Status == TransferStatus.Failed || Status == TransferStatus.Cancelled)
				Manager.Enqueue(this);
		}
	}

	readonly Queue<Transfer> _Queue = new Queue<Transfer>();
	Transfer _Current;
	Thread _Worker;
	SshConnection _Connection;
	volatile bool _Disconnected, _Disposed;

	public SshConnection Connection
	{
		get => _Connection;
		set
		{
			_Connection = value;
			if (value != null)
				value.Disconnected += (s, e) => _Disconnected = true;
		}
	}

	public Func<string, bool> AskWarning { get; set; }

	//The connection is gone: queued transfers wait until the session is reconnected (it then gets a new manager)
	public bool IsPaused => _Disconnected;

	public Transfer CreateSimpleUploadTransfer(string localFile, string remotePath, object context, bool askBeforeOverwrite)
	{
		// A non-null result of test -e counts as the file existing. Only an explicit false from
		// AskWarning aborts; with no handler, the upload proceeds.
		if (askBeforeOverwrite && _Connection.RunCommandLines("test -e " + SshSession.QuoteShellArgument(remotePath)) != null
			&& AskWarning?.Invoke(remotePath + " already exists. Overwrite it?") == false)
			return null;
		var transfer = new Transfer(this, true, localFile, remotePath, false) { TotalBytes = new FileInfo(localFile).Length };
		Enqueue(transfer);
		return transfer;
	}

	public Transfer CreateSimpleDownloadTransfer(string remoteFile, string localFile, object context, bool openWhenDone)
	{
		var transfer = new Transfer(this, false, localFile, remoteFile, openWhenDone);
		Enqueue(transfer);
		return transfer;
	}

	void Enqueue(Transfer transfer)
	{
		lock (_Queue)
		{
			transfer.CancelRequested = false;
			transfer.Error = null;
			transfer.BytesDone = 0;
			transfer.Status = TransferStatus.Queued;
			_Queue.Enqueue(transfer);
			// The worker clears _Worker under the same lock before exiting, so a later Enqueue
			// starts a new thread.
			if (_Worker == null)
			{
				_Worker = new Thread(WorkerThread) { IsBackground = true, Name = "SCP transfers" };
				_Worker.Start();
			}
		}
	}

	void Cancel(Transfer transfer)
	{
		lock (_Queue)
		{
			// Completed and Failed transfers are left unchanged.
			if (transfer.Status == TransferStatus.Queued)
				transfer.Status = TransferStatus.Cancelled;
			else if (transfer.Status == TransferStatus.InProgress)
				transfer.CancelRequested = true;
		}
	}

	void WorkerThread()
	{
		while (true)
		{
			Transfer transfer;
			lock (_Queue)
			{
				while (_Disconnected && !_Disposed)
					Monitor.Wait(_Queue);
				if (_Queue.Count == 0)
				{
					_Worker = null;
					return;
				}
				transfer = _Queue.Dequeue();
				// Skips entries that were cancelled while still queued.
				if (transfer.Status != TransferStatus.Queued)
					continue;
				transfer.Status = TransferStatus.InProgress;
				_Current = transfer;
			}

			try
			{
				if (transfer.IsUpload)
					Upload(transfer);
				else
					Download(transfer);
				transfer.Status = TransferStatus.Completed;
			}
			catch (Exception ex)
			{
				transfer.Error = ex;
				// A failure after a cancel request, including the OperationCanceledException from
				// Copy, counts as Cancelled.
				transfer.Status = transfer.CancelRequested ? TransferStatus.Cancelled : TransferStatus.Failed;
			}
			lock (_Queue)
				_Current = null;

			// Errors from opening the folder are swallowed and do not change the status.
			if (transfer.Status == TransferStatus.Completed && transfer.OpenWhenDone)
				try
				{
					ShowInFolder(transfer.LocalPath);
				}
				catch
				{
				}
		}
	}

	void Upload(Transfer transfer)
	{
		var info = new FileInfo(transfer.LocalPath);
		transfer.TotalBytes = info.Length;
		using (var source = info.OpenRead())
		using (var target = _Connection.OpenUploadStream(transfer.RemotePath, info.Length, info.LastWriteTimeUtc, null))
			Copy(transfer, source, target);
	}

	void Download(Transfer transfer)
	{
		DateTime mtime;
		using (var source = _Connection.OpenReadStream(transfer.RemotePath))
		{
			transfer.TotalBytes = source.Length;
			mtime = source.ModificationTime;
			try
			{
				using (var target = File.Create(transfer.LocalPath))
					Copy(transfer, source, target);
			}
			catch
			{
				// Removes the partial local file before the error propagates.
				File.Delete(transfer.LocalPath);
				throw;
			}
		}
		// The modification time is applied only when the stream reported a non-default time.
		if (mtime != default(DateTime))
			File.SetLastWriteTimeUtc(transfer.LocalPath, mtime);
	}

	static void Copy(Transfer transfer, Stream source, Stream target)
	{
		// Cancellation is checked after each 64 KiB read, so it takes effect within one chunk.
		byte[] buffer = new byte[65536];
		int done;
		while ((done = source.Read(buffer, 0, buffer.Length)) > 0)
		{
			if (transfer.CancelRequested)
				throw new OperationCanceledException("The transfer was cancelled");
			target.Write(buffer, 0, done);
			transfer.BytesDone += done;
		}
	}

	//Opens the folder holding a local file (Explorer selects the file)
	internal static void ShowInFolder(string path)
	{
		// On Unix, the containing directory is opened instead of selecting the file.
		if (Environment.OSVersion.Platform == PlatformID.Unix)
			Process.Start(Path.GetDirectoryName(Path.GetFullPath(path)));
		else
			Process.Start("explorer.exe", "/select,\"" + path + "\"");
	}

	public void Dispose()
	{
		lock (_Queue)
		{
			// Marks queued transfers Cancelled, asks the running one to stop, and pulses so a
			// waiting worker finds an empty queue and exits.
			_Disposed = true;
			foreach (var transfer in _Queue)
				if (transfer.Status == TransferStatus.Queued)
					transfer.Status = TransferStatus.Cancelled;
			_Queue.Clear();
			if (_Current != null)
				_Current.CancelRequested = true;
			Monitor.PulseAll(_Queue);
		}
	}
}
