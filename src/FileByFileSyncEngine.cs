using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ManagedLibSSH2.QuickSync;

/// <summary>
/// Uploads each file through its own stream. A shell script run before the uploads creates
/// directories and deletes targets, and one run after sets modes, times and symlinks.
/// </summary>
class FileByFileSyncEngine : SyncEngine
{
	public int BufferSize
	{
		get
		{
			return this.Options.BlockSize;
		}
	}
	public FileByFileSyncEngine(SshConnection session, TransferOptions task, IBaseChannel reporter, ClockSettings environment, SyncDefaults options, IStoreProvider pathResolver) : base(session, task, reporter, environment, options, pathResolver)
	{
	}
	public override string ToString()
	{
		return "File-by-file synchronization engine";
	}
	public override IFileTable CreateFileTable(IEnumerable<SyncPlan.SyncAction> actions)
	{
		if (RemoteFiles == null)
		{
			throw new Exception("Remote file table is not defined");
		}
		return new RemoteFileTable(this, RemoteFiles);
	}
	public override void TransferFiles(List<SyncPlan.SyncAction> actions, List<LocalPath> files, ref SyncTotals totals)
	{
		// Targets are indexed by each TransferFile action's Argument, which must be a valid index
		// into files. Entries left with a null TargetPath are skipped.
		TransferTarget[] targets = new TransferTarget[files.Count];
		PrepareDirectories(actions, targets);
		// One buffer, sized from Options.BlockSize, is reused for every file.
		byte[] buffer = new byte[this.BufferSize];
		long bytesDone = 0;
		for (int index = 0; index < files.Count; index++)
		{
			if (targets[index].TargetPath != null)
			{
				// Records which stage failed. Errors before the local file is open report a read
				// failure; later errors, including write errors, report target creation.
				QuickSyncWarningType warningType = QuickSyncWarningType.CannotReadLocalFile;
				try
				{
					using (DirectoryReader.FileReader reader = DirectoryReader.OpenFile(files[index], DirectoryReader.FileOpenMode.Read))
					{
						targets[index].Timestamp = reader.GetTimestamp();
						warningType = QuickSyncWarningType.CannotCreateTargetFile;
						using (RemoteWriteStream stream = this.Session.OpenUploadStream(targets[index].TargetPath, reader.GetSize(), default(DateTime), default(int?)))
						{
							for (; ; )
							{
								int read = reader.Read(buffer, buffer.Length);
								if (read == 0)
								{
									break;
								}
								stream.Write(buffer, 0, read);
								bytesDone += read;
								Reporter?.ReportProgress(new SyncProgress
								{
									Stage = ImportMode.Merge,
									CurrentFile = targets[index].TargetPath,
									BytesDone = bytesDone,
									BytesTotal = totals.BytesCopied
								});
							}
						}
						totals.FilesCopied++;
					}
				}
				catch (OperationCanceledException)
				{
					// Cancellation is rethrown so it ends the whole transfer instead of becoming a
					// per-file warning.
					throw;
				}
				catch (Exception ex)
				{
					Reporter?.ReportWarning(new SyncError
					{
						Cause = ex,
						Warning = new SyncWarning(warningType, targets[index].TargetPath, 0)
					});
				}
			}
		}
		FinalizeFiles(actions, targets, files);
	}
	void PrepareDirectories(List<SyncPlan.SyncAction> actions, TransferTarget[] targets)
	{
		// A fresh marker per run; output lines printed before it are ignored.
		string marker = Guid.NewGuid().ToString();
		MemoryStream script = new MemoryStream();
		// Printed only after the cd into the destination succeeds. If it never appears, the method
		// throws.
		string enteredMarker = "--- Entered main directory ---";
		string currentDir = this.Task.Destination;
		using (StreamWriter writer = new StreamWriter(script) { NewLine = "\n" })
		{
			writer.WriteLine("echo " + marker);
			writer.WriteLine("mkdir -p " + QuoteForShell(this.Task.Destination));
			// The script exits here if the destination is not a directory, so the entered marker
			// is never printed.
			writer.WriteLine("test -d " + QuoteForShell(this.Task.Destination) + " || exit 1");
			writer.WriteLine("cd " + QuoteForShell(this.Task.Destination) + " || exit 1");
			writer.WriteLine("echo " + enteredMarker);
			int index;
			for (index = 0; index < actions.Count; index++)
			{
				SyncPlan.SyncAction action = actions[index];
				switch (action.Action)
				{
					case SyncPlan.ActionType.EnterDirectory:
					case SyncPlan.ActionType.CreateAndEnterDirectory:
						if (action.Action == SyncPlan.ActionType.CreateAndEnterDirectory)
						{
							// The cmdfail line carries the action index so that failures map back
							// to actions. A failed command does not stop the script.
							writer.WriteLine(String.Format("mkdir {0} || echo \"cmdfail:{1}\"", QuoteForShell(action.Path), index));
						}
						// currentDir is tracked alongside the script's cd commands so that target
						// paths can be built without querying the remote side.
						currentDir = SlashPath.CombinePaths(currentDir, action.Path);
						writer.WriteLine(String.Format("cd {0} || echo \"cmdfail:{1}\"", QuoteForShell(currentDir), index));
						break;
					case SyncPlan.ActionType.GoToParentDirectory:
						currentDir = SlashPath.GetDirectory(currentDir);
						writer.WriteLine("cd " + QuoteForShell(currentDir));
						break;
					case SyncPlan.ActionType.TransferFile:
						{
							// Only records the target path; no script line is written for
							// transfers.
							targets[action.Argument].TargetPath = SlashPath.CombinePaths(currentDir, action.Path);
						}
						break;
					case SyncPlan.ActionType.DeleteTargetFile:
						writer.WriteLine(String.Format("rm -f {0} || echo \"cmdfail:{1}\"", QuoteForShell(action.Path), index));
						break;
					case SyncPlan.ActionType.DeleteEmptyTargetDirectory:
						writer.WriteLine(String.Format("rmdir {0} || echo \"cmdfail:{1}\"", QuoteForShell(action.Path), index));
						break;
					case SyncPlan.ActionType.DeleteTargetDirectoryRecursively:
						writer.WriteLine(String.Format("rm -rf {0} || echo \"cmdfail:{1}\"", QuoteForShell(action.Path), index));
						break;
					case SyncPlan.ActionType.PrintStderrMessage:
						writer.WriteLine(String.Format("echo \"cmdfail:{0}\"", index));
						break;
				}
			}
			writer.Flush();
			List<string> output = this.UploadAndRunScript(marker, script.ToArray());
			bool started = false;
			bool entered = false;
			foreach (string line in output)
			{
				if (!started)
				{
					if (line == marker)
					{
						started = true;
					}
					continue;
				}
				else
				{
					if (line == enteredMarker)
					{
						entered = true;
					}
					else
					{
						int failed;
						if (line.StartsWith("cmdfail:") && int.TryParse(line.Substring(8), out failed))
						{
							// Indices outside the action list are ignored.
							if (failed >= 0 && failed < actions.Count)
							{
								Reporter?.ReportWarning(new SyncError
								{
									Warning = new SyncWarning(RemoteSyncSession.GetWarningType(actions[failed].Action), actions[failed].Path, -1)
								});
							}
						}
					}
				}
			}
			if (!entered)
			{
				throw new Exception("Failed to create " + this.Task.Destination);
			}
		}
	}
	void FinalizeFiles(List<SyncPlan.SyncAction> actions, TransferTarget[] targets, List<LocalPath> files)
	{
		string marker = Guid.NewGuid().ToString();
		MemoryStream script = new MemoryStream();
		string currentDir = this.Task.Destination;
		ActionFormatter permissions = Reporter?.Context;
		// Octal 755, which is 493 decimal, is used when no formatter is available.
		int defaultMode = Convert.ToInt32("755", 8);
		using (StreamWriter writer = new StreamWriter(script) { NewLine = "\n" })
		{
			writer.WriteLine("echo " + marker);
			// Walks the same action list again and recomputes currentDir, so paths match those
			// built before the upload.
			writer.WriteLine("cd " + QuoteForShell(this.Task.Destination) + " || exit 1");
			int index;
			for (index = 0; index < actions.Count; index++)
			{
				SyncPlan.SyncAction action = actions[index];
				switch (action.Action)
				{
					case SyncPlan.ActionType.EnterDirectory:
					case SyncPlan.ActionType.CreateAndEnterDirectory:
						currentDir = SlashPath.CombinePaths(currentDir, action.Path);
						writer.WriteLine(String.Format("cd {0} || echo \"cmdfail:{1}\"", QuoteForShell(currentDir), index));
						break;
					case SyncPlan.ActionType.GoToParentDirectory:
						currentDir = SlashPath.GetDirectory(currentDir);
						writer.WriteLine("cd " + QuoteForShell(currentDir));
						break;
					case SyncPlan.ActionType.TransferFile:
						{
							targets[action.Argument].TargetPath = SlashPath.CombinePaths(currentDir, action.Path);
							int mode = permissions != null ? permissions.GetMode(files[action.Argument]) : defaultMode;
							writer.WriteLine("chmod " + Convert.ToString(mode, 8) + " " + QuoteForShell(action.Path));
							// Local timestamp plus TimestampOffset seconds converted to ticks; an
							// offset of 3600 adds 36,000,000,000 ticks, one hour. touch -d
							// @seconds sets the time in epoch seconds.
							writer.WriteLine(String.Format("touch -d @{0} {1}", new DirectoryReader.FileMetadata(0, targets[action.Argument].Timestamp + this.Task.Limits.TimestampOffset * TimeSpan.TicksPerSecond).TimestampSeconds, QuoteForShell(action.Path)));
						}
						break;
					case SyncPlan.ActionType.CreateRemoteSymlink:
						// The action path holds the link name and target separated by the first
						// newline.
						var parts = TextHelpers.SplitFirst(action.Path, '\n', null, null);
						var linkName = SlashPath.GetFileName(parts.Key);
						if (parts.Key == null || parts.Value == null)
						{
							throw new Exception("Invalid queued symlink: " + action.Path);
						}
						// Removes any existing entry first, because ln -s fails when the name
						// already exists.
						writer.WriteLine("rm -f " + QuoteForShell(linkName));
						writer.WriteLine(String.Format("ln -s {0} {1} || echo \"cmdfail:{2}\"", QuoteForShell(parts.Value), QuoteForShell(linkName), index));
						break;
				}
			}
			writer.Flush();
			List<string> output = this.UploadAndRunScript(marker, script.ToArray());
			bool started = false;
			foreach (string line in output)
			{
				if (!started)
				{
					if (line == marker)
					{
						started = true;
					}
					continue;
				}
				else
				{
					int failed;
					if (line.StartsWith("cmdfail:") && int.TryParse(line.Substring(8), out failed))
					{
						if (failed >= 0 && failed < actions.Count)
						{
							Reporter?.ReportWarning(new SyncError
							{
								Warning = new SyncWarning(RemoteSyncSession.GetWarningType(actions[failed].Action), actions[failed].Path, -1)
							});
						}
					}
				}
			}
		}
	}
	sealed class RemoteFileStream : StreamHolder, IStreamReader
	{
		FileByFileSyncEngine owner;
		IRemoteFile file;
		readonly int status;
		public RemoteFileStream(FileByFileSyncEngine owner, IRemoteFile file)
		{
			this.owner = owner;
			this.file = file;
			try
			{
				// On failure, status becomes -1 and BaseStream stays null. ReadBlock then returns
				// 0, which reads as end of file.
				this.BaseStream = this.owner.Session.OpenReadStream(this.file.Path);
			}
			catch
			{
				this.status = -1;
			}
		}
		public int ErrorCode
		{
			get
			{
				return this.status;
			}
		}
		public long Timestamp
		{
			get
			{
				return new DirectoryReader.FileMetadata(0, this.file.Time).Timestamp;
			}
		}
		public void Dispose()
		{
			this.BaseStream?.Close();
		}
		public int ReadBlock(ref byte[] buffer)
		{
			// The buffer is grown to at least BufferSize. The ref parameter lets the caller keep
			// the new buffer.
			if (buffer == null || buffer.Length < owner.BufferSize)
			{
				buffer = new byte[owner.BufferSize];
			}
			if (this.ErrorCode != 0 || this.BaseStream == null)
			{
				return 0;
			}
			return this.BaseStream.Read(buffer, 0, buffer.Length);
		}
	}
	sealed class RemoteFileTable : IFileTable, IDisposable
	{
		FileByFileSyncEngine owner;
		List<IRemoteFile> files;
		public RemoteFileTable(FileByFileSyncEngine owner, List<IRemoteFile> files)
		{
			this.owner = owner;
			this.files = files;
		}
		public IStreamReader OpenFile(int id)
		{
			// The id indexes the remote file list given at construction.
			if(id < 0 || id >= this.files.Count)
			{
				throw new ArgumentException("uniqueFileID");
			}
			return new RemoteFileStream(this.owner, this.files[id]);
		}
		public void Dispose()
		{
		}
	}
	struct TransferTarget
	{
		public string TargetPath;
		public long Timestamp;
	}
}
