/*
 * Synchronizes a local directory tree with a remote one over SSH, in either direction. Synchronize
 * gets an engine from CreateEngine, obtains the remote inventory, and builds a plan with a
 * planner. For downloads it replays the plan locally through ExecuteActions and CreateSymlinks;
 * for uploads it hands the plan to the engine. CreateEngine can choose a streaming engine or a
 * helper binary that it finds or compiles on the host, and otherwise falls back to a file-by-file
 * engine. Progress, warnings and the plan flow through IBaseChannel sinks, which LoggingCallback
 * and FileSetCapture wrap to log everything or to stop early with only the remote file set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;

public class RemoteSyncer
{
	readonly private string _DravidorSyncSourcePath;
	/// <summary>
	/// Optional. It can name a preferred helper path per host and can take over the build through
	/// Apply.
	/// </summary>
	readonly private INameResolver _SyncBinaryFinder;
	/// <summary>
	/// Auto lets CreateEngine choose by heuristics; the other values force an engine or require the
	/// helper.
	/// </summary>
	internal EngineMode engineMode;
	public SyncDefaults DefaultEngine = SyncDefaults.Default;

	public RemoteSyncer(string sourcePath, INameResolver finder = null)
	{
		_DravidorSyncSourcePath = sourcePath;
		_SyncBinaryFinder = finder;
	}

	/// <summary>
	/// Wraps the value in single quotes for a POSIX shell; each embedded quote closes the quoting,
	/// adds an escaped quote and reopens it. For example, a'b becomes 'a'\''b', and null becomes
	/// ''.
	/// </summary>
	static string QuoteShellArgument(string value)
	{
		return "'" + (value ?? "").Replace("'", "'\\''") + "'";
	}

	/// <summary>
	/// Source and Destination are normalized in place, so the caller's TransferOptions object is
	/// changed. The finally block writes the collected warnings to the debug log even when planning
	/// or transfer throws.
	/// </summary>
	public SyncTotals Synchronize(SshConnection ssh, TransferOptions options, IBaseChannel progress, ClockSettings clock = null, IStoreProvider store = null, StreamWriter debugLog = null)
	{
		IBaseChannel sink = progress;
		if (debugLog != null)
			sink = new LoggingCallback(sink, debugLog);

		RemoteFileSet remoteInventory;
		SyncTotals stats;
		try
		{
			options.Source = options.Source == null ? null : PathHelper.GetFullPathOrThrow(options.Source);
			options.Destination = SlashPath.NormalizePath(options.Destination);

			using (EngineBase client = CreateEngine(ssh, options, sink, clock, store))
			{
				sink?.ReportProgress(new SyncProgress { Stage = ImportMode.Replace });
				(sink as IChannel)?.Disconnect();

				// Uploads driven by the local cache with a clock skip the remote scan and plan
				// against an empty remote tree. In all other cases the scan runs, and Connect on
				// the sink receives its result; FileSetCapture aborts there.
				if (options.Direction == SyncDirection.Upload && options.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache && clock != null)
					remoteInventory = new RemoteFileSet { Root = new RemoteFileSet.RemoteDirectory(null, null) };
				else
					remoteInventory = client.ScanRemoteTree();

				(sink as IChannel)?.Connect(client, remoteInventory);

				if (options.Direction == SyncDirection.Download)
				{
					// The local root must exist before actions run inside it.
					DirectoryReader.CreateDirectory(LocalPath.Create(options.Source));
					var planner = new SyncPlan.SyncPlanner(options, remoteInventory);
					planner.Warning += (warning, ex) => sink?.ReportWarning(new SyncError { Warning = warning, Cause = ex });
					SyncPlan plan = planner.BuildPlan();
					stats = planner.Stats;
					(sink as IChannel)?.Attach(plan);

					// Each sync flag maps independently onto one symlink creation flag.
					DirectoryReader.SymlinkFlags symlinkFlags = DirectoryReader.SymlinkFlags.None;
					if ((options.Flags & SyncFlags.AllowUnprivilegedSymlinks) == SyncFlags.AllowUnprivilegedSymlinks)
						symlinkFlags |= DirectoryReader.SymlinkFlags.AllowUnprivileged;
					if ((options.Flags & SyncFlags.RelativeSymlinks) == SyncFlags.RelativeSymlinks)
						symlinkFlags |= DirectoryReader.SymlinkFlags.Relative;
					if ((options.Flags & SyncFlags.OverwriteSymlinks) == SyncFlags.OverwriteSymlinks)
						symlinkFlags |= DirectoryReader.SymlinkFlags.Overwrite;

					// The file table stays open for both steps. Symlinks are created after the
					// file actions, so their parent directories already exist.
					using (IFileTable table = client.CreateFileTable(plan.Actions))
					{
						ExecuteActions(LocalPath.Create(options.Source), plan, table, sink, ref stats, false);
						CreateSymlinks(plan, symlinkFlags, sink);
					}
				}
				else if (options.Direction == SyncDirection.Upload)
				{
					bool destinationMissing;
					// A non-empty inventory proves that the destination exists. Only an empty one
					// needs the test -d check, and a null result from that check is taken to mean
					// the directory is missing.
					if (remoteInventory.Root.Files.Count > 0 || remoteInventory.Root.Subdirectories.Count > 0 || remoteInventory.Root.Symlinks.Count > 0)
						destinationMissing = false;
					else
						destinationMissing = ssh.RunCommandLines("test -d " + QuoteShellArgument(options.Destination), true, null) == null;

					var planner = new SyncPlan.TreeSyncPlanner(options, remoteInventory, clock, destinationMissing, store);
					planner.Warning += (warning, ex) => sink?.ReportWarning(new SyncError { Warning = warning, Cause = ex });
					SyncPlan plan = planner.BuildPlan();
					stats = planner.Stats;
					(sink as IChannel)?.Attach(plan);
					// The engine adds its transfer counts to the planner's totals through the ref
					// parameter.
					client.TransferFiles(plan.Actions, planner.files, ref stats);
				}
				else
					throw new ArgumentException("Direction");
			}
		}
		finally
		{
			(sink as LoggingCallback)?.WriteWarnings();
		}

		return stats;
	}

	/// <summary>
	/// Builds a RemoteFileSet tree from the local disk, so ListRemoteFiles returns the same shape
	/// without SSH. Reparse points are recorded as symlinks and are not followed. A subdirectory
	/// whose enumeration throws is left out of its parent and reported, and its siblings are still
	/// processed.
	/// </summary>
	private void EnumerateLocalDirectory(RemoteFileSet.RemoteDirectory dir, LocalPath root, IBaseChannel progress)
	{
		if (progress != null) progress.ReportProgress(new SyncProgress { Stage = ImportMode.Replace });
		foreach (DirectoryReader.FindData e in DirectoryReader.Enumerate(root, false))
		{
			if (e.HasAttribute(FileAttributes.ReparsePoint))
				dir.Symlinks.Add(new RemoteFileSet.RemoteDirectory.SymlinkEntry() { Name = e.FileName, IsDirectory = e.HasAttribute(FileAttributes.Directory) });
			else if (e.HasAttribute(FileAttributes.Directory))
			{
				var subdirectory = new RemoteFileSet.RemoteDirectory(dir, e.FileName);
				try
				{
					EnumerateLocalDirectory(subdirectory, root.Combine(e.FileName), progress);
					// The subdirectory is added only after its whole subtree has been read
					// successfully.
					dir.Subdirectories.Add(subdirectory);
				}
				catch (Exception ex)
				{
					if (progress != null)
						progress.ReportWarning(new SyncError { Cause = ex, Warning = new SyncWarning(QuickSyncWarningType.UnreadableLocalDirectory, root.ToString(), 0) });
				}
			}
			else
			{
				var metadata = new DirectoryReader.FileMetadata(e);
				dir.Files.Add(new RemoteFileSet.RemoteFileEntry() { Name = e.FileName, Size = metadata.Size, TimeOffset = metadata.TimestampSeconds });
			}
		}
	}

	/// <summary>
	/// A null ssh means path is local and is enumerated directly. Otherwise a download Synchronize
	/// runs with a FileSetCapture sink. That sink throws OperationCanceledException from Connect
	/// right after the remote scan, so no plan is built and nothing is transferred, and the catch
	/// returns the captured set.
	/// </summary>
	public RemoteFileSet ListRemoteFiles(SshConnection ssh, string path, IBaseChannel progress, SyncFlags flags = SyncFlags.Default, ExcludePattern[] filters = null)
	{
		if (ssh == null)
		{
			path = PathHelper.GetFullPathOrThrow(path);
			var ret = new RemoteFileSet.RemoteDirectory(null, null);
			EnumerateLocalDirectory(ret, LocalPath.Create(path), progress);
			return new RemoteFileSet() { Root = ret };
		}

		var receiver = new FileSetCapture(progress);
		path = SlashPath.NormalizePath(path);
		try
		{
			Synchronize(ssh, new TransferOptions { Direction = SyncDirection.Download, Destination = path, Flags = flags, FileFilters = filters }, receiver, null, null, null);
			// Reaching this line means Synchronize finished without the sink's Connect ever being
			// called.
			throw new Exception("Failed to obtain remote file set");
		}
		catch (OperationCanceledException)
		{
			// If the cancellation came before any file set was captured, it is rethrown.
			return receiver.FileSet ?? throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// The first matching filter decides: an Include filter returns true and an Exclude filter
	/// returns false. With filters present and no match, the path is excluded. For example, with
	/// [-\.tmp$, .*], "a.tmp" gives false and "a.txt" gives true, while with only [src/], "doc/x"
	/// gives false. Filter order therefore matters.
	/// </summary>
	public static bool ShouldInclude(string path, ExcludePattern[] filters)
	{
		if (string.IsNullOrEmpty(path) || filters.IsNullOrEmpty())
			return true;

		foreach (var f in filters)
			if (f.Matches(path))
				return f.Action == QuickSyncAction.Include;

		return false;
	}

	/// <summary>
	/// Plans the removal of excludedDirectories under localRoot against an empty remote set, then
	/// runs the plan with no file table and with deletion progress reporting turned on.
	/// </summary>
	public void SynchronizeListed(string localRoot, string[] excludedDirectories, IBaseChannel progress)
	{
		var planner = new SyncPlan.SyncPlanner(new TransferOptions { Source = localRoot, Destination = "/" }, new RemoteFileSet());
		LocalPath root = LocalPath.Create(localRoot);
		if (progress != null)
			progress.ReportProgress(new SyncProgress { Stage = ImportMode.Replace, BytesTotal = -1L });

		SyncPlan plan = planner.PlanExcludedDirectories(root, excludedDirectories);
		SyncTotals stats = planner.Stats;
		ExecuteActions(root, plan, null, progress, ref stats, true);
	}

	/// <summary>
	/// Chooses the engine in this order: FileByFile mode, then streaming, then the remote helper,
	/// then file-by-file as a fallback. Forced streaming applies in Streaming mode. In Auto mode,
	/// streaming is used for compressed uploads without NoStreaming whose trigger is Auto, or
	/// LocalCache with a clock. In RequireHelper mode, a missing helper throws instead of falling
	/// back.
	/// </summary>
	private EngineBase CreateEngine(SshConnection ssh, TransferOptions options, IBaseChannel progress, ClockSettings clock, IStoreProvider store)
	{
		if (progress != null)
			progress.ReportProgress(new SyncProgress { Stage = ImportMode.Default });

		if (engineMode == EngineMode.FileByFile)
			return new FileByFileSyncEngine(ssh, options, progress, clock, DefaultEngine, store);

		bool forceFileByFile = (options.Flags & SyncFlags.FileByFile) == SyncFlags.FileByFile;
		bool useStreaming = false;

		if (engineMode == EngineMode.Streaming)
			useStreaming = true;
		else if (engineMode == EngineMode.Auto && (options.Flags & SyncFlags.NoStreaming) != SyncFlags.NoStreaming && options.Direction == SyncDirection.Upload && ssh.compressionEnabled)
		{
			// && binds tighter than ||, so this reads (LocalCache and clock set) or Auto.
			if (options.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache && clock != null || options.OverwriteTrigger == QuickSyncOverwriteTrigger.Auto)
				useStreaming = true;
		}

		if (useStreaming)
			return new TarSyncEngine(ssh, options, progress, clock, DefaultEngine, store);

		// The helper path is cached on the connection, so the search and the build run only while
		// it is still null.
		if (ssh.RemoteExecutablePath == null && !forceFileByFile)
		{
			// A non-null RunCommandLines result is treated as the command succeeding, both here
			// and in the checks below.
			string preferredPath = _SyncBinaryFinder?.Resolve(ssh.HostName);
			if (preferredPath != null && ssh.RunCommandLines("test -f " + QuoteShellArgument(preferredPath), true, null) != null)
				ssh.RemoteExecutablePath = preferredPath;
			else
			{
				var binaryName = "DravidorSync-v1.2";

				// Tries which -f first, then plain which, to find the helper on the remote PATH.
				if (ssh.RunCommandLines("which -f \"" + binaryName + "\"", true, null) != null || ssh.RunCommandLines("which \"" + binaryName + "\"", true, null) != null)
					ssh.RemoteExecutablePath = binaryName;
				else
				{
					// Takes the home directory from the first pwd output line that starts with
					// "/". If there is none, it uses the directory part of
					// ResolveHomePath("test").
					string userHome = ssh.RunCommandLines("pwd", true, null)?.FirstOrDefault(s => s.StartsWith("/"));
					if (userHome == null)
						userHome = SlashPath.GetDirectory(ssh.ResolveHomePath("test"));

					preferredPath = userHome + "/.DravidorSync/" + binaryName;
					if (preferredPath != null && ssh.RunCommandLines("test -f " + QuoteShellArgument(preferredPath), true, null) != null)
						ssh.RemoteExecutablePath = preferredPath;
					else
					{
						var installDir = userHome + "/.DravidorSync";
						ssh.RunCommandLines("mkdir -p " + QuoteShellArgument(installDir), false, null);
						preferredPath = installDir + "/DravidorSync-v1.2";
						// Build failures are swallowed and leave RemoteExecutablePath null, which
						// sends the method to the file-by-file fallback below.
						var builder = new RemoteBuilder(ssh, _DravidorSyncSourcePath, preferredPath);
						try
						{
							if (_SyncBinaryFinder == null)
								builder.UploadAndBuild(null);
							else
								_SyncBinaryFinder.Apply(builder);
							ssh.RemoteExecutablePath = preferredPath;
						}
						catch
						{
						}
					}
				}
			}
		}

		// Reached with a null path when the search and the build both failed, or when the
		// file-by-file flag is set.
		if (ssh.RemoteExecutablePath == null | forceFileByFile)
		{
			if (engineMode == EngineMode.RequireHelper)
				throw new Exception("Could not install DravidorSync");
			if (progress != null)
				progress.ReportWarning(new SyncError { Warning = new SyncWarning(QuickSyncWarningType.UsingSlowEngine, "file-by-file", 0) });

			return new FileByFileSyncEngine(ssh, options, progress, clock, DefaultEngine, store);
		}

		return new RemoteSyncSession(ssh, options, progress, clock, DefaultEngine, ssh.RemoteExecutablePath, store);
	}

	/// <summary>
	/// Creates each planned link on its own; a failure is reported as a warning and the loop
	/// continues with the next link.
	/// </summary>
	private void CreateSymlinks(SyncPlan plan, DirectoryReader.SymlinkFlags flags, IBaseChannel progress)
	{
		progress?.ReportProgress(new SyncProgress { Stage = ImportMode.Skip });
		Action<FileEntry2> onWarning = entry => progress?.ReportWarning(new SyncError { Warning = new SyncWarning(entry) });

		foreach (SyncPlan.SymlinkEntry link in plan.Symlinks)
		{
			try
			{
				if (!link.IsDirectory)
					DirectoryReader.CreateFileSymlink(LocalPath.FromString(link.LinkPath), link.TargetPath, flags, onWarning);
				else
					DirectoryReader.CreateDirectorySymlink(LocalPath.FromString(link.LinkPath), link.TargetPath, flags, onWarning);
			}
			catch (Exception ex)
			{
				progress?.ReportWarning(new SyncError { Cause = ex, Warning = new SyncWarning(QuickSyncWarningType.CreateSymlinkFailed, link.LinkPath, 0) });
			}
		}
	}

	/// <summary>
	/// Uses a case-insensitive prefix test, then strips the root and converts separators to '/'.
	/// For example, root C:\dst and path C:\dst\a\b.txt give "a/b.txt". A path not under the root
	/// is returned in full.
	/// </summary>
	private static string GetRelativePath(LocalPath root, LocalPath path)
	{
		if (path.FullPath.StartsWith(root.FullPath, StringComparison.InvariantCultureIgnoreCase))
			return path.FullPath.Substring(root.FullPath.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
		return path.FullPath;
	}

	/// <summary>
	/// Replays a plan whose actions enter and leave directories around file operations. The cursor
	/// tracks the current local directory, and the stack holds its ancestors. Remote data for each
	/// transferred file is read to its end even when the local side cannot be written.
	/// </summary>
	private void ExecuteActions(LocalPath root, SyncPlan plan, IFileTable table, IBaseChannel progress, ref SyncTotals stats, bool reportDeletions = false)
	{
		Stack<PathCursor> stack = new Stack<PathCursor>();
		PathCursor cursor = new PathCursor(root);
		DirectoryReader.CreateDirectory(root);
		// Starts as null; ReadBlock fills it through ref, and the same buffer is reused for every
		// file.
		byte[] buffer = null;

		foreach (SyncPlan.SyncAction action in plan.Actions)
		{
			switch (action.Action)
			{
				case SyncPlan.ActionType.CreateAndEnterDirectory:
				case SyncPlan.ActionType.EnterDirectory:
					// Pushing before entering lets GoToParentDirectory restore the parent together
					// with its own failed flag.
					stack.Push(cursor);
					cursor = cursor.Enter(action.Path);
					// A failed parent is inherited through Enter, so nothing is created or written
					// anywhere beneath it.
					if (!cursor.isFailed && action.Action == SyncPlan.ActionType.CreateAndEnterDirectory)
					{
						try
						{
							DirectoryReader.CreateDirectory(cursor.location);
						}
						catch (Exception ex)
						{
							cursor.isFailed = true;
							if (progress != null)
								progress.ReportWarning(new SyncError { Cause = ex, Warning = new SyncWarning { Type = QuickSyncWarningType.CannotCreateTargetDirectory, Path = cursor.location.FullPath } });
						}
					}
					break;

				case SyncPlan.ActionType.GoToParentDirectory:
					// A parent step with no matching enter means the plan is malformed, so
					// execution stops.
					if (stack.Count == 0)
						throw new Exception("Unbalanced directory stack detected");
					cursor = stack.Pop();
					break;

				case SyncPlan.ActionType.TransferFile:
					{
						DirectoryReader.FileReader writer = null;
						string relativePath = GetRelativePath(root, cursor.location.Combine(action.Path));
						if (!cursor.isFailed)
						{
							try
							{
								writer = DirectoryReader.OpenFile(cursor.location.Combine(action.Path), DirectoryReader.FileOpenMode.Create);
							}
							catch (Exception ex)
							{
								if (progress != null)
									progress.ReportWarning(new SyncError { Cause = ex, Warning = new SyncWarning { Type = QuickSyncWarningType.CannotCreateTargetFile, Path = relativePath } });
							}
						}

						bool writeFailed = false;
						// action.Argument identifies the file in the table. A null writer is
						// allowed here, because using skips Dispose on null.
						using (IStreamReader reader = table.OpenFile(action.Argument))
						using (writer)
						{
							// A read error is reported, but the loop still runs until ReadBlock
							// returns 0.
							if (reader.ErrorCode != 0 && progress != null)
								progress.ReportWarning(new SyncError { Warning = new SyncWarning { Type = QuickSyncWarningType.CannotReadRemoteFile, Path = relativePath, ErrorCode = reader.ErrorCode } });

							while (true)
							{
								int done = reader.ReadBlock(ref buffer);
								if (done == 0)
									break;

								stats.BytesSummed += done;
								if (progress != null)
									progress.ReportProgress(new SyncProgress { Stage = ImportMode.Merge, CurrentFile = relativePath, BytesDone = stats.BytesSummed, BytesTotal = stats.BytesCopied });

								if (writer != null && !writeFailed)
								{
									try
									{
										// A short write counts as a failure. After the first
										// failure, the remaining blocks are read and discarded.
										if (writer.Write(buffer, done) != done)
											throw new IOException("Could not write all bytes to the file");
									}
									catch (Exception ex)
									{
										writeFailed = true;
										if (progress != null)
											progress.ReportWarning(new SyncError { Cause = ex, Warning = new SyncWarning { Type = QuickSyncWarningType.CannotUpdateLocalFile, Path = cursor.location.Combine(action.Path).FullPath } });
									}
								}
							}

							// Only a file that was fully read and fully written gets the remote
							// timestamp and is counted as copied.
							if (reader.ErrorCode == 0 && !writeFailed && writer != null)
							{
								writer.Complete(reader.Timestamp);
								stats.FilesCopied++;
							}
						}
						break;
					}

				case SyncPlan.ActionType.DeleteTargetFile:
					try
					{
						// Deletion paths are parsed as complete paths rather than combined with
						// the cursor.
						DirectoryReader.DeleteFile(LocalPath.FromString(action.Path), true, false);
						stats.Symlinks++;
						if (reportDeletions && progress != null)
							progress.ReportProgress(new SyncProgress { Stage = ImportMode.Prompt, BytesDone = stats.Symlinks, BytesTotal = stats.FilesDeleted });
					}
					catch (Exception ex)
					{
						if (progress != null)
							progress.ReportWarning(new SyncError { Cause = ex, Warning = new SyncWarning { Type = QuickSyncWarningType.CannotDeleteTargetFile, Path = cursor.location.Combine(action.Path).FullPath } });
					}
					break;

				case SyncPlan.ActionType.DeleteEmptyTargetDirectory:
					try
					{
						DirectoryReader.RemoveDirectory(LocalPath.FromString(action.Path));
					}
					catch (Exception ex)
					{
						if (progress != null)
							progress.ReportWarning(new SyncError { Cause = ex, Warning = new SyncWarning { Type = QuickSyncWarningType.CannotRemoveTargetDirectory, Path = cursor.location.Combine(action.Path).FullPath } });
					}
					break;
			}
		}

		if (progress != null)
			progress.ReportProgress(new SyncProgress { Stage = ImportMode.Merge });
	}

	/// <summary>
	/// Records local files into the clock's state. Every non-directory entry adds its name to the
	/// directory's operations and its metadata to the clock. A reparse point is resolved and added
	/// as a symlink only when the resolver returns true for it; errors are ignored, and links are
	/// never descended. Subdirectories are visited only when recursive is set.
	/// </summary>
	public static void EnumerateLocalTree(ClockSettings clock, LocalPath dir, bool recursive)
	{
		IFileOperations ops = clock.GetDirectory(dir);
		foreach (DirectoryReader.FindData e in DirectoryReader.Enumerate(dir, true))
		{
			if (e.HasAttribute(FileAttributes.ReparsePoint))
			{
				try
				{
					LocalPath link = dir.Combine(e.FileName);
					KeyValuePair<string, bool> target = SymlinkResolver.Resolve(link.FullPath);
					if (target.Value)
						clock.AddSymlink(link, target.Key);
				}
				catch
				{
				}
				continue;
			}

			if (e.HasAttribute(FileAttributes.Directory))
			{
				if (recursive)
					EnumerateLocalTree(clock, dir.Combine(e.FileName), recursive);
			}
			else
			{
				ops.Add(1, e.FileName);
				clock.Add(1, new DirectoryReader.FileMetadata(e));
			}
		}
	}

	/// <summary>
	/// Forwards every call to _Next and also writes the remote inventory, the action and symlink
	/// lists, and the warnings to the log. Warnings are buffered until Synchronize calls
	/// WriteWarnings in its finally block.
	/// </summary>
	class LoggingCallback : IChannel, IBaseChannel
	{
		IBaseChannel _Next;
		StreamWriter _Log;
		StringBuilder _Warnings = new StringBuilder();

		public ActionFormatter Context
		{
			get
			{
				return _Next?.Context;
			}
		}

		public LoggingCallback(IBaseChannel next, StreamWriter log)
		{
			_Next = next;
			_Log = log;
		}

		public void ReportState(RemoteAction action)
		{
			_Next?.ReportState(action);
		}

		public void Attach(SyncPlan plan)
		{
			(_Next as IChannel)?.Attach(plan);
			_Log.WriteLine("Regular action list:");
			foreach (SyncPlan.SyncAction action in plan.Actions)
				_Log.WriteLine(string.Format("  {0} {1} {2}", action.Action, action.Path, action.Argument));
			_Log.WriteLine("--------------------------------------");
			_Log.WriteLine();
			_Log.WriteLine("Symlink action list:");
			foreach (SyncPlan.SymlinkEntry link in plan.Symlinks)
				_Log.WriteLine("  " + link.LinkPath + " => " + link.TargetPath + (link.IsDirectory ? "(dir)" : "(file)"));
			_Log.WriteLine("--------------------------------------");
			_Log.WriteLine();
		}

		public void ReportProgress(SyncProgress p)
		{
			_Next?.ReportProgress(p);
		}

		public void Connect(EngineBase client, RemoteFileSet remoteInventory)
		{
			(_Next as IChannel)?.Connect(client, remoteInventory);
			_Log.WriteLine(string.Format("Using {0}", client));
			_Log.WriteLine("Received remote file set:");
			remoteInventory.Root.Dump(_Log, "", 1);
			_Log.WriteLine("--------------------------------------");
			_Log.WriteLine();
		}

		public void Disconnect()
		{
			(_Next as IChannel)?.Disconnect();
		}

		public void ReportWarning(SyncError warning)
		{
			_Next?.ReportWarning(warning);
			_Warnings.AppendLine(warning.ToString());
		}

		internal void WriteWarnings()
		{
			_Log.WriteLine("Warnings:");
			_Log.WriteLine(_Warnings);
			_Log.WriteLine("--------------------------------------");
			_Log.WriteLine();
		}

		internal void WriteLogLine(string line)
		{
			_Log.WriteLine(line);
		}
	}

	/// <summary>
	/// Connect stores the scanned remote set and then throws OperationCanceledException, which
	/// aborts Synchronize before planning. Attach and Disconnect do nothing, and the other calls
	/// are forwarded.
	/// </summary>
	class FileSetCapture : IChannel, IBaseChannel
	{
		IBaseChannel Next;
		RemoteFileSet _FinalRemoteResult;
		public RemoteFileSet FileSet
		{
			get
			{
				return _FinalRemoteResult;
			}
			private set
			{
				_FinalRemoteResult = value;
			}
		}
		public ActionFormatter Context
		{
			get
			{
				return Next?.Context;
			}
		}
		public FileSetCapture(IBaseChannel next)
		{
			Next = next;
		}
		public void ReportState(RemoteAction action)
		{
			Next?.ReportState(action);
		}
		public void Attach(SyncPlan plan)
		{
		}
		public void ReportProgress(SyncProgress p)
		{
			Next?.ReportProgress(p);
		}
		public void Connect(EngineBase client, RemoteFileSet remoteSet)
		{
			FileSet = remoteSet;
			throw new OperationCanceledException();
		}
		public void Disconnect()
		{
		}
		public void ReportWarning(SyncError warning)
		{
			Next?.ReportWarning(warning);
		}
	}

	class RemoteBuilder : IRemoteBuilder
	{
		private readonly SshConnection _Ssh;
		private readonly string _SourcePath;
		private string _OutputExecutablePath;

		public RemoteBuilder(SshConnection ssh, string sourcePath, string outputExecutablePath)
		{
			_Ssh = ssh;
			_SourcePath = sourcePath;
			_OutputExecutablePath = outputExecutablePath;
		}

		public string HomeDirectory { get { return _Ssh.HostName; } }

		/// <summary>
		/// Uploads the C++ source to the home directory and compiles it with g++, retrying with
		/// flags chosen from the compiler output. Output lines containing "stat64" add LargeFile,
		/// and lines containing "regex" or "c++11" add UseRegex. Success requires exit code 0 from
		/// both the build and --selftest. The loop stops when a pass adds no new flag; because
		/// flags only accumulate, there are at most three passes before it throws.
		/// </summary>
		public void UploadAndBuild(Action<string> progress)
		{
			string preflightPath = _Ssh.ResolveHomePath("DravidorSync.cpp");

			if (progress != null) progress($"Sending {_SourcePath} to {preflightPath}...");
			var data = File.ReadAllBytes(_SourcePath);
			// The permission bits are parsed from the octal string "666".
			using (var f = _Ssh.OpenUploadStream(preflightPath, data.Length, default(DateTime), Convert.ToInt32("666", 8)))
				f.Write(data, 0, data.Length);
			var mode = BuildFlags.None;
			BuildFlags previousMode;

			do
			{
				string command = $"g++ {preflightPath} -O3 -o {_OutputExecutablePath}";

				if ((mode & BuildFlags.UseRegex) != 0)
					command += " -DUSE_REGEX_H";
				else
					command += " -std=c++11";

				if ((mode & BuildFlags.LargeFile) != 0)
					command += " -D_FILE_OFFSET_BITS=64";

				int? exitCode;
				var outputs = _Ssh.RunCommand(command, out exitCode, null);
				// Recording the mode before the output is scanned means the loop continues only if
				// this pass added a flag.
				previousMode = mode;
				foreach (var s in outputs.EnsureNotNull())
				{
					if (progress != null)
						progress(s);

					if (s.Contains("stat64"))
						mode |= BuildFlags.LargeFile;
					if (s.Contains("regex") || s.Contains("c++11"))
						mode |= BuildFlags.UseRegex;
				}

				if (exitCode == 0)
				{
					var test = _Ssh.RunCommand(_OutputExecutablePath + " --selftest", out exitCode, null);
					if (exitCode == 0)
						return;
					foreach (var s in test.EnsureNotNull())
					{
						if (progress != null)
							progress(s);
					}
					// A failed self-test forces the regex.h variant; if that flag was already set,
					// the mode is unchanged and the loop ends.
					mode |= BuildFlags.UseRegex;
				}
			}
			while (mode != previousMode);

			throw new Exception("Failed to build remote DravidorSync executable. Please try building it manually.");
		}

		enum BuildFlags
		{
			None = 0,
			UseRegex = 1,
			LargeFile = 2
		}
	}

	/// <summary>
	/// Because PathCursor is a value type, the copies pushed on the stack are independent. Enter
	/// carries isFailed into the child.
	/// </summary>
	struct PathCursor
	{
		public LocalPath location;
		public bool isFailed;

		public PathCursor(LocalPath location)
		{
			this.location = location;
			isFailed = false;
		}

		public PathCursor Enter(string name)
		{
			return new PathCursor(location.Combine(name)) { isFailed = isFailed };
		}
	}

	public enum EngineMode
	{
		Auto = 0,
		RequireHelper = 1,
		FileByFile = 2,
		Streaming = 3
	}
}
