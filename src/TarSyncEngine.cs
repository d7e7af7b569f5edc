/*
 * Uploads files by streaming a tar archive over an SSH channel into a remote extract command. At
 * the same time it collects shell lines for the actions tar cannot express: symlinks, deletions
 * and failure markers. TransferFiles creates the destination and opens the channel. WriteArchive
 * then emits directory and file entries in action order, and a closing zero block ends the
 * archive. Metadata of sent files is stored only if the transfer ended cleanly. If any commands
 * were queued, the script runs afterwards, and each "cmdfail:N" line in its output is reported as
 * a warning against action N.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

internal class TarSyncEngine : SyncEngine {
	public TarSyncEngine(SshConnection connection, TransferOptions options, IBaseChannel channel, ClockSettings clock, SyncDefaults defaults, IStoreProvider store) : base(connection, options, channel, clock, defaults, store) { }

	public override string ToString() { return "TAR synchronization engine"; }

	/// <summary>
	/// Only outgoing transfers are handled, so this always throws.
	/// </summary>
	public override IFileTable CreateFileTable (IEnumerable<SyncPlan.SyncAction> actions) { throw new NotSupportedException("Incoming sync transfers via tar are not yet supported"); }

	public override void TransferFiles (List<SyncPlan.SyncAction> actions, List<LocalPath> localFiles, ref SyncTotals totals) {
		string cmd = "LANG=en_US " + SshDirectoryTransfer.CommandBuilder.TarExtractCommand(this.Task.Destination, this.Task.Limits.PreserveOwnership);

		CommandResult wrapped = null;
		// When the flag is set and a resolver exists, the resolved target's Path replaces the
		// command when the channel is opened.
		if ( ( this.Task.Flags & SyncFlags.UseTerminalUsageFilter ) != 0 ) wrapped = this.PathResolver?.FindTarget(cmd);

		// Indexed like localFiles. WriteArchive fills an entry for each file whose metadata it
		// read.
		DirectoryReader.FileMetadata[] remoteFileParams = new DirectoryReader.FileMetadata[localFiles.Count];
		// A null result from RunCommandLines is treated as failure.
		if ( Session.RunCommandLines("mkdir -p " + ShellQuote(this.Task.Destination), true, null) == null ) throw new Exception("Failed to create " + this.Task.Destination);
		ScriptResult script;
		using ( var channel = Session.OpenChannel(wrapped?.Path ?? cmd, null, ChannelMode.a) ) {
			wrapped?.PopulateReport(channel, "Outgoing file transfers");

			var stderrCollector = new StdoutCollector(this, channel);
			channel.ReadAsyncEnabled = true;
			stderrCollector.Output += this.OnStderrLine;

			// Action order matters. Directory-entry actions change the archive path that later
			// file headers are written under.
			script = this.WriteArchive(new TarWriter(null), channel.WriteStream, actions, localFiles, ref totals, remoteFileParams);
			// Two 512-byte zero blocks mark the end of a tar archive.
			channel.WriteStream.Write(new byte[1024], 0, 1024);
			// Waiting for the close makes ExitStatus available for the check below.
			channel.Close(); channel.WaitForClose();

			// Metadata is stored only when nothing arrived on channel stream 1, the exit status is
			// 0 and an Environment exists. Only entries whose IsValid holds are stored.
			if ( !stderrCollector.HasOutput && channel.ExitStatus == 0 && this.Environment != null ) for ( int i = 0; i < localFiles.Count; i++ ) if ( remoteFileParams[i].IsValid ) this.Environment.Store(i, remoteFileParams[i]);
		}

		// Script is null when no command was queued, so nothing runs.
		if ( script.Script != null ) {
			var lines = this.UploadAndRunScript(script.Marker, script.Script);
			bool started = false;
			foreach ( string line in lines ) {
				// Lines up to and including the marker echo are skipped, so only the script's own
				// output is parsed.
				if ( !started ) {
					if ( line != script.Marker ) continue;
					started = true; continue;
				}
				// "cmdfail:" is 8 characters, and the rest is an action index. Example:
				// "cmdfail:3" warns about actions[3]. Indexes out of range are ignored.
				if ( line.StartsWith("cmdfail:") && int.TryParse(line.Substring(8), out int failed) && failed >= 0 && failed < actions.Count ) Reporter?.ReportWarning(new SyncError { Warning = new SyncWarning(RemoteSyncSession.GetWarningType(actions[failed].Action), actions[failed].Path, -1) });
			}
		}
	}

	/// <summary>
	/// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
	/// quote, reopen). For example, it's becomes 'it'\''s', and null becomes ''.
	/// </summary>
	private static string ShellQuote (string value) {
		return "'" + ( value ?? "" ).Replace("'", "'\\''") + "'";
	}

	/// <summary>
	/// item tracks the current path inside the archive and cd tracks the script's working
	/// directory. Both move together on enter and parent actions.
	/// </summary>
	private ScriptResult WriteArchive (TarWriter writer, System.IO.Stream output, List<SyncPlan.SyncAction> actions, List<LocalPath> localFiles, ref SyncTotals totals, DirectoryReader.FileMetadata[] fileParams) {
		string marker = Guid.NewGuid().ToString();
		var buffer = new byte[this.Options.BlockSize];
		var memoryStream = new MemoryStream();
		string cd = this.Task.Destination;
		RemotePath item = default(RemotePath);
		var pad = new byte[1024];
		var permissions = Reporter?.Context;
		// Octal 755, which is 493 decimal.
		int defTarMode = Convert.ToInt32("755", 8);
		int commands = 0;

		using ( StreamWriter sw = new StreamWriter(memoryStream) { NewLine = "\n" } ) {
			// The marker lets TransferFiles find where the script's output starts.
			sw.WriteLine("echo " + marker);
			sw.WriteLine("cd " + ShellQuote(Task.Destination) + " || exit 1");

			for ( int i = 0; i < actions.Count; i++ ) {
				var action = actions[i];
				switch ( action.Action ) {
					case SyncPlan.ActionType.CreateAndEnterDirectory:
					case SyncPlan.ActionType.EnterDirectory:
						if ( action.Action == SyncPlan.ActionType.CreateAndEnterDirectory ) {
							DateTime baseTime; DateTime dirTime;
							// An Argument of 0 means the current time minus 5 seconds. Otherwise
							// Argument counts seconds after SshSession.UnixEpoch. TimestampOffset
							// is added in both cases.
							if ( action.Argument == 0 ) {
								baseTime = DateTime.UtcNow;
								dirTime = baseTime.AddSeconds(-5.0);
							} else {
								baseTime = SshSession.UnixEpoch;
								dirTime = baseTime.AddSeconds(action.Argument);
							}
							output.Write(writer.CreateHeader(item.Append(action.Path).Path, true, 0L, dirTime.AddSeconds(this.Task.Limits.TimestampOffset), out int headerPad, false, null), 0, TarWriter.BlockSize);
						}
						cd = SlashPath.CombinePaths(cd, action.Path);
						item = item.Append(action.Path);
						// A failed cd prints the action's failure marker instead of stopping the
						// script.
						sw.WriteLine("cd " + ShellQuote(cd) + " || echo \"cmdfail:" + i + "\"");
						break;
					case SyncPlan.ActionType.GoToParentDirectory:
						cd = SlashPath.GetDirectory(cd);
						item = new RemotePath(SlashPath.GetDirectory(item.Path));
						sw.WriteLine("cd " + ShellQuote(cd));
						break;
					case SyncPlan.ActionType.CreateRemoteSymlink: {
						// action.Path holds the link path and its target separated by a newline.
						// Only the link's file name is used, since the script has already changed
						// into its directory.
						var parts = TextHelpers.SplitFirst(action.Path, '\n', null, null);
						string linkName = SlashPath.GetFileName(parts.Key);
						if ( parts.Key == null || parts.Value == null ) throw new Exception("Invalid queued symlink: " + action.Path);
						// An existing entry of that name is removed first, so ln -s can create the
						// link.
						sw.WriteLine("rm -f " + ShellQuote(linkName));
						sw.WriteLine($"ln -s {ShellQuote(parts.Value)} {ShellQuote(linkName)} || echo \"cmdfail:{i}\"");
						commands++;
						break;
					}
					case SyncPlan.ActionType.TransferFile: {
						var warningType = ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotReadLocalFile;
						var headerWritten = false;
						try {
							using ( var reader = DirectoryReader.OpenFile(localFiles[action.Argument], DirectoryReader.FileOpenMode.Read) ) {
								long time = reader.GetTimestamp();
								// time is a file time in 100 ns ticks, so the offset in seconds is
								// scaled by TicksPerSecond.
								time += this.Task.Limits.TimestampOffset * TimeSpan.TicksPerSecond;
								long length = reader.GetSize();

								// From here on, failures are reported as target-creation problems
								// rather than local read problems.
								warningType = ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotCreateTargetFile;

								var index = action.Argument;
								int mode = permissions != null ? permissions.GetMode(localFiles[index]) : defTarMode;
								fileParams[index] = new DirectoryReader.FileMetadata(length, time);

								var fileHeaderData = writer.CreateHeader(item.Append(action.Path).Path, false, length, DateTime.FromFileTimeUtc(time), out var filePad, false, mode);
								output.Write(fileHeaderData, 0, fileHeaderData.Length);
								headerWritten = true;
								var hasReadingErrors = false;
								long bytesWritten = 0L;
								while ( bytesWritten < length ) {
									int readBufSize = (int)Math.Min(length - bytesWritten, buffer.Length);
									int size;
									try {
										size = reader.Read(buffer, readBufSize);
									} catch {
										size = 0;
									}

									// A short or failed read is padded with zeros up to
									// readBufSize, so the archive still holds the length promised
									// in the header. Example: length 10000 with a 4096 buffer,
									// where the second read returns 1000, gets 3096 zeros and
									// bytesWritten reaches 8192.
									if ( size < readBufSize ) {
										hasReadingErrors = true;
										while ( size < readBufSize ) buffer[size++] = 0;
									}
									output.Write(buffer, 0, size);
									bytesWritten += size;
									totals.BytesSummed += size;
									Reporter?.ReportProgress(new SyncProgress { Stage = ImportMode.Merge, CurrentFile = localFiles[action.Argument].FullPath, BytesDone = totals.BytesSummed, BytesTotal = totals.BytesCopied });
								}
								totals.FilesCopied++;
								if ( filePad > pad.Length ) pad = new byte[filePad];
								// filePad pads the data to the tar block boundary. The pad array
								// grows if it is too small.
								output.Write(pad, 0, filePad);
								if ( hasReadingErrors ) Reporter?.ReportWarning(new SyncError { Warning = new SyncWarning(ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotReadLocalFile, localFiles[action.Argument].FullPath, 0) });
							}
						} catch ( OperationCanceledException ) {
							throw;
						} catch ( Exception err ) {
							// Once a header has been sent, skipping the file would corrupt the
							// archive, so the error propagates. Before that, the file is only
							// reported and skipped.
							if ( headerWritten ) throw;
							Reporter?.ReportWarning(new SyncError { Cause = err, Warning = new SyncWarning(warningType, localFiles[action.Argument].FullPath, 0) });
						}
						break;
					}
					case SyncPlan.ActionType.DeleteTargetFile:
						sw.WriteLine($"rm -f {ShellQuote(action.Path)} || echo \"cmdfail:{i}\"");
						commands++;
						break;
					case SyncPlan.ActionType.DeleteEmptyTargetDirectory:
						sw.WriteLine($"rmdir {ShellQuote(action.Path)} || echo \"cmdfail:{i}\"");
						commands++;
						break;
					case SyncPlan.ActionType.DeleteTargetDirectoryRecursively:
						sw.WriteLine($"rm -rf {ShellQuote(action.Path)} || echo \"cmdfail:{i}\"");
						commands++;
						break;
					case SyncPlan.ActionType.PrintStderrMessage:
						sw.WriteLine($"echo \"cmdfail:{i}\"");
						commands++;
						break;
				}
			}
			sw.Flush();
			// Directory changes alone do not count as commands, so they never cause the script to
			// run.
			if ( commands == 0 ) return default(ScriptResult);
			return new ScriptResult(marker, memoryStream.ToArray());
		}
	}

	private struct ScriptResult {
		public readonly string Marker;
		public readonly byte[] Script;
		public ScriptResult (string marker, byte[] script) { this.Marker = marker; this.Script = script; }
	}

	private void OnStderrLine (string line) {
		Reporter?.ReportWarning(new SyncError { Warning = new SyncWarning(ManagedLibSSH2.QuickSync.QuickSyncWarningType.StderrLine, line, 0) });
	}

	/// <summary>
	/// Listens to channel data but handles only stream 1. It records whether any line arrived and
	/// forwards each line through Output.
	/// </summary>
	private class StdoutCollector {
		private bool hasOutput;

		public bool HasOutput { get => this.hasOutput; private set => this.hasOutput = value; }

		private LineSplitter splitter = new LineSplitter();

		public StdoutCollector (TarSyncEngine engine, Libssh2Channel channel) {
			channel.DataReceived += this.OnData;
			channel.Closed += this.OnClosed;
			channel.ReadAsyncEnabled = true;
		}

		private void OnClosed (object sender) { }

		public event Action<string> Output;

		/// <summary>
		/// Any exception while splitting or forwarding is swallowed, so a faulty handler cannot
		/// break the channel's data callback.
		/// </summary>
		internal void OnData (object sender, byte[] data, int offset, int length, int stream) {
			try {
				if ( stream == 1 ) {
					foreach ( string text in this.splitter.AppendAndSplit(data, offset, length) ) {
						this.HasOutput = true;
						this.Output?.Invoke(text);
					}
					return;
				}
			} catch {
			}
		}
	}
}
