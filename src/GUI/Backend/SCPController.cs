using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SmarTTY.GUI.Backend
{
	//The SCP transfer panel of a session: its transfers, and the totals the status bar shows
	public class SCPController : INotifyPropertyChanged
	{
		/// <summary>
		/// The byte totals cover only queued and in-progress transfers. TotalTransfers counts every
		/// entry in the list.
		/// </summary>
		public struct SCPStatistics
		{
			public int TotalActiveOrQueuedTransfers;
			public int TotalTransfers;
			public long TotalDone;
			public long TotalSize;
		}

		public class TransferObject : INotifyPropertyChanged
		{
			internal readonly FileTransferManager.Transfer Transfer;
			public event PropertyChangedEventHandler PropertyChanged;

			internal TransferObject(FileTransferManager.Transfer transfer)
			{
				Transfer = transfer;
				// This is a snapshot. It changes only when SendUpdateEvents runs.
				Status = transfer.Status;
			}

			public string FileName => Path.GetFileName(Transfer.LocalPath);

			//Updated from the transfer by SendUpdateEvents() on the UI thread
			public FileTransferManager.TransferStatus Status { get; private set; }

			internal void SendUpdateEvents()
			{
				// An unchanged status raises no event, so timer ticks do not rebind idle rows.
				if (Status == Transfer.Status)
					return;
				Status = Transfer.Status;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
			}

			public void Cancel() => Transfer.Cancel();
			public void Retry() => Transfer.Retry();
			public void OpenLocal() => Process.Start(Transfer.LocalPath);
			public void OpenFolder() => FileTransferManager.ShowInFolder(Transfer.LocalPath);
			public void CopyLocalPath() => System.Windows.Forms.Clipboard.SetText(Transfer.LocalPath);
		}

		bool _IsVisible;
		public event PropertyChangedEventHandler PropertyChanged;
		public ObservableCollection<TransferObject> Transfers { get; } = new ObservableCollection<TransferObject>();

		//Created by the session before it has a controller; needs nothing from it
		public SCPController(ISessionContext owner)
		{
		}

		public bool IsVisible
		{
			get => _IsVisible;
			set
			{
				_IsVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}

		public void Show() => IsVisible = true;

		public void AddTransfer(FileTransferManager.Transfer transfer)
		{
			Transfers.Add(new TransferObject(transfer));
			// Adding a transfer always opens the panel.
			Show();
		}

		public void RemoveCompleted()
		{
			// Matches are copied first, because removing items from the collection while
			// enumerating it would throw.
			foreach (var transfer in Transfers.Where(t => t.Status == FileTransferManager.TransferStatus.Completed).ToArray())
				Transfers.Remove(transfer);
		}

		//Called by the status bar's timer: brings the list up to date and sums up the active and queued transfers
		public SCPStatistics SendUpdateEventsAndGetStatistics()
		{
			var stats = new SCPStatistics { TotalTransfers = Transfers.Count };
			foreach (var transfer in Transfers)
			{
				transfer.SendUpdateEvents();
				if (transfer.Status == FileTransferManager.TransferStatus.Queued || transfer.Status == FileTransferManager.TransferStatus.InProgress)
				{
					stats.TotalActiveOrQueuedTransfers++;
					// Example: two active transfers at 50 of 100 and 25 of 100 bytes give
					// TotalDone 75 and TotalSize 200.
					stats.TotalDone += transfer.Transfer.BytesDone;
					stats.TotalSize += transfer.Transfer.TotalBytes;
				}
			}
			return stats;
		}
	}
}
