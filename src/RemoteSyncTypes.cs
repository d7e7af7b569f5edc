using System;
using System.Collections.Generic;
using ManagedLibSSH2.QuickSync;

public enum SyncDirection
{
	Download,
	Upload,
	FastFingerprinting	//list only, keep symlinks as they are
}

[Flags]
public enum SyncFlags
{
	Default = 0,
	AllowUnprivilegedSymlinks = 0x01,
	RelativeSymlinks = 0x02,
	OverwriteSymlinks = 0x04,
	FileByFile = 0x08,
	NoStreaming = 0x10,
	UseTerminalUsageFilter = 0x20,	//wrap the remote commands through IStoreProvider.FindTarget()
	/// <summary>
	/// UploadProfiler and UseTerminalUsageFilter share one bit, so setting or testing either one
	/// sets or tests both.
	/// </summary>
	UploadProfiler = UseTerminalUsageFilter,
	BreakAtDirectoryBoundaries = 0x40,	//do not cross mount points
	PreserveAttributes = 0x80,
	DeleteExtraFiles = 0x100,
}

//The stage of a synchronization, see SyncProgress.StageText
public enum ImportMode
{
	Default,
	Replace,
	Merge,
	Skip,
	Prompt
}

public struct TransferLimits
{
	public int TimestampOffset;	//seconds added to the local timestamps on the remote side
	public bool PreserveOwnership;	//let tar restore the owner stored in the archive
}

public class TransferOptions
{
	public string Source;	//local directory
	public string Destination;	//remote directory
	public SyncDirection Direction;
	public QuickSyncOverwriteTrigger OverwriteTrigger;
	public SyncFlags Flags;
	public ExcludePattern[] DirectoryFilters;	//filters on directory paths
	public ExcludePattern[] FileFilters;	//filters on file names
	public TransferLimits Limits;
}

public class SyncDefaults
{
	/// <summary>
	/// This is one shared mutable instance, and RemoteSyncer.DefaultEngine starts out pointing at
	/// it, so changing a field here affects every syncer that has not replaced it.
	/// </summary>
	public static SyncDefaults Default = new SyncDefaults();
	/// <summary>
	/// Size in bytes (64 KiB).
	/// </summary>
	public int BlockSize = 65536;
	public int ExitTimeout = 60000;
	public bool KeepScripts;
}

//The progress sink of RemoteSyncer
public interface IBaseChannel
{
	ActionFormatter Context { get; }
	void ReportState(RemoteAction action);
	void ReportProgress(SyncProgress progress);
	void ReportWarning(SyncError warning);
}

interface IChannel : IBaseChannel
{
	void Disconnect();
	void Connect(EngineBase engine, RemoteFileSet remoteFiles);
	void Attach(SyncPlan plan);
}

//Picks the Unix mode of an uploaded file
public interface ActionFormatter
{
	int GetMode(LocalPath file);
}

interface EngineBase : IDisposable
{
	RemoteFileSet ScanRemoteTree();
	IFileTable CreateFileTable(IEnumerable<SyncPlan.SyncAction> actions);
	void TransferFiles(List<SyncPlan.SyncAction> actions, List<LocalPath> files, ref SyncTotals totals);
}

interface IFileTable : IDisposable
{
	IStreamReader OpenFile(int fileId);
}

interface IStreamReader : IDisposable
{
	int ErrorCode { get; }	//0 or the remote error code
	long Timestamp { get; }	//the remote modification time (UTC FILETIME)
	/// <summary>
	/// ExecuteActions passes null on the first call and then reuses whatever array comes back, so
	/// an implementation must allocate when it gets null. A return of 0 ends the read loop.
	/// </summary>
	int ReadBlock(ref byte[] buffer);
}

public interface INameResolver
{
	string Resolve(string host);
	void Apply(IRemoteBuilder builder);
}

public interface IRemoteBuilder
{
	string HomeDirectory { get; }
	void UploadAndBuild(Action<string> progress);
}

public interface IStoreProvider
{
	CommandResult FindTarget(string command);
	bool SkipDirectory(LocalPath dir, string name);
	bool SkipFile(LocalPath dir, string name);
}

public interface IFileOperations
{
	void Add(int kind, string name);
}

//A remote command wrapped by IStoreProvider
public class CommandResult
{
	public string Path;
	public Action<Libssh2Channel, string> Report;

	public void PopulateReport(Libssh2Channel channel, string title)
	{
		Report?.Invoke(channel, title);
	}
}

//What was uploaded last, for QuickSyncOverwriteTrigger.LocalCache
public class ClockSettings
{
	/// <summary>
	/// Keyed by LocalPath.FullPath, so different spellings of one path make separate entries.
	/// </summary>
	readonly Dictionary<string, DirectoryReader.FileMetadata> _Files = new Dictionary<string, DirectoryReader.FileMetadata>();
	readonly Dictionary<string, string> _Symlinks = new Dictionary<string, string>();
	/// <summary>
	/// Set by DirectoryOperations.Add and consumed by Add(kind, metadata), so a name must be added
	/// before its metadata. Metadata that arrives before any name is dropped.
	/// </summary>
	string _LastAdded;
	internal List<LocalPath> Files;	//the file indexes of the current upload

	class DirectoryOperations : IFileOperations
	{
		public ClockSettings Owner;
		public LocalPath Directory;

		public void Add(int kind, string name)
		{
			Owner._LastAdded = Directory.Combine(name).FullPath;
		}
	}

	public IFileOperations GetDirectory(LocalPath dir)
	{
		return new DirectoryOperations { Owner = this, Directory = dir };
	}

	/// <summary>
	/// kind is ignored. The metadata goes to the most recently added name, and a later call with no
	/// new name overwrites that same entry.
	/// </summary>
	public void Add(int kind, DirectoryReader.FileMetadata metadata)
	{
		if (_LastAdded != null)
			_Files[_LastAdded] = metadata;
	}

	/// <summary>
	/// Ignored when Files is unset or the index is out of range.
	/// </summary>
	public void Store(int fileIndex, DirectoryReader.FileMetadata metadata)
	{
		if (Files != null && fileIndex >= 0 && fileIndex < Files.Count)
			_Files[Files[fileIndex].FullPath] = metadata;
	}

	public void AddSymlink(LocalPath link, string target)
	{
		_Symlinks[link.FullPath] = target;
	}

	public bool TryGet(LocalPath file, out DirectoryReader.FileMetadata metadata)
	{
		return _Files.TryGetValue(file.FullPath, out metadata);
	}

	/// <summary>
	/// Returns null when no target was recorded for the link.
	/// </summary>
	public string GetSymlink(LocalPath link)
	{
		string target;
		return _Symlinks.TryGetValue(link.FullPath, out target) ? target : null;
	}
}
