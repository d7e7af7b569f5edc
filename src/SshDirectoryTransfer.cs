/*
 * Downloads a remote directory tree through RemoteSyncer and turns its progress and warnings into
 * the Progress and Message events. DownloadDirectory fills TransferOptions, chooses the engine
 * from UseTarArchive and passes a ProgressSink to Synchronize. During that call the sink maps each
 * SyncProgress stage to a ProgressKind and combines the reported file name with the options'
 * Source. CommandBuilder separately builds a shell command line for extracting a tar stream.
 */
using System;
using System.IO;
using ManagedLibSSH2.QuickSync;

public delegate void MessageHandler<TSender, TArg>(TSender sender, TArg arg);

//Copies remote directory trees for the sysroot forms, through RemoteSyncer
public class SshDirectoryTransfer
{
	public delegate void ProgressHandler(ProgressInfo e);

	public enum ProgressKind
	{
		Scanning,
		Synchronizing,
		DownloadingLinks
	}

	public class ProgressInfo
	{
		public string Path;	//the full local path
		public ProgressKind Kind;
		public long BytesDone, BytesTotal;
	}

	public static class CommandBuilder
	{
		//Extracts a tar stream read from stdin into the directory
		public static string TarExtractCommand(string directory, bool preserveOwnership)
		{
			// The directory is single-quoted with each embedded quote rewritten as '\''. For
			// example, a'b without preserveOwnership gives tar -x -f - -C 'a'\''b'
			// --no-same-owner.
			return "tar -x -f - -C '" + directory.Replace("'", "'\\''") + "'" + (preserveOwnership ? " --same-owner" : " --no-same-owner");
		}
	}

	readonly SshConnection _Connection;
	public bool UseTarArchive;
	public event ProgressHandler Progress;
	public event MessageHandler<object, string> Message;

	public SshDirectoryTransfer(SshConnection connection, string remoteTempDirectory)
	{
		_Connection = connection;
	}

	//UseTarArchive lets RemoteSyncer pick its fastest engine; otherwise the files are copied one by one
	public SyncTotals DownloadDirectory(string remoteDirectory, string localDirectory, ExcludePattern[] directoryFilters, ExcludePattern[] fileFilters, bool deleteExtraFiles)
	{
		var syncer = new RemoteSyncer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravidorSync.cpp"));
		if (!UseTarArchive)
			syncer.engineMode = RemoteSyncer.EngineMode.FileByFile;
		var options = new TransferOptions
		{
			Direction = SyncDirection.Download,
			Source = localDirectory,
			Destination = remoteDirectory,
			DirectoryFilters = directoryFilters,
			FileFilters = fileFilters,
			Flags = deleteExtraFiles ? SyncFlags.DeleteExtraFiles : SyncFlags.Default
		};
		// The sink keeps the options so it can turn each reported file name into a full path under
		// Source.
		return syncer.Synchronize(_Connection, options, new ProgressSink(this, options));
	}

	class ProgressSink : IBaseChannel
	{
		readonly SshDirectoryTransfer _Owner;
		readonly TransferOptions _Options;

		public ProgressSink(SshDirectoryTransfer owner, TransferOptions options)
		{
			_Owner = owner;
			_Options = options;
		}

		public ActionFormatter Context
		{
			// No action formatter is supplied to the syncer.
			get { return null; }
		}

		/// <summary>
		/// State reports are ignored; only progress and warnings reach the events.
		/// </summary>
		public void ReportState(RemoteAction action)
		{
		}

		public void ReportProgress(SyncProgress progress)
		{
			// Byte counts are passed through unchanged; Path stays null when the syncer reports no
			// current file.
			var info = new ProgressInfo { BytesDone = progress.BytesDone, BytesTotal = progress.BytesTotal };
			if (progress.CurrentFile != null)
				info.Path = Path.Combine(_Options.Source, progress.CurrentFile);
			// The Skip stage is shown as DownloadingLinks, Merge and Prompt as Synchronizing, and
			// every other stage as Scanning.
			if (progress.Stage == ImportMode.Skip)
				info.Kind = ProgressKind.DownloadingLinks;
			else if (progress.Stage == ImportMode.Merge || progress.Stage == ImportMode.Prompt)
				info.Kind = ProgressKind.Synchronizing;
			else
				info.Kind = ProgressKind.Scanning;
			// With no subscribers the report is dropped.
			_Owner.Progress?.Invoke(info);
		}

		public void ReportWarning(SyncError warning)
		{
			// The warning reaches Message as text, with this transfer as the sender.
			_Owner.Message?.Invoke(_Owner, warning.ToString());
		}
	}
}
