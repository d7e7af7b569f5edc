/*
 * Drives one synchronization run over an SSH channel to a remote DravidorSync process. The
 * constructor opens the channel and waits for the ready banner; OpenStream sends the binary
 * parameter block and reads the remote file list; then either ExecuteActions streams commands and
 * file contents, or SendTransferRequest asks the remote to send files back. The two flags set by
 * OpenStream, depending on the direction, decide which of these follow-up calls is valid.
 * ProtocolWriter buffers outgoing commands, RemoteTransferReader parses incoming file chunks, and
 * OutputMonitor turns asynchronous stderr lines and binary acknowledgements into warnings.
 * Integers go over the wire through BitConverter, in machine byte order.
 */
using ManagedLibSSH2.QuickSync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

internal class RemoteSyncSession : IDisposable, EngineBase
{
	private SshConnection _Session;
	private TransferOptions _Settings;
	/// <summary>
	/// May be null; every report goes through a null-conditional call, so without an updater
	/// warnings and progress are dropped.
	/// </summary>
	private IBaseChannel _StatusUpdater;
	/// <summary>
	/// When non-null and the overwrite trigger is LocalCache, ExecuteActions records per-file
	/// metadata and symlinks here after the run.
	/// </summary>
	private readonly ClockSettings _Clock;
	private readonly string _RemotePath;
	private readonly Libssh2Channel _Channel;
	public SyncDefaults runtimeOptions;
	/// <summary>
	/// Set by OpenStream for non-upload directions; SendTransferRequest throws without it.
	/// </summary>
	private bool _ReceiverSetupComplete;
	/// <summary>
	/// True once the command stream may begin without the header byte and destination; OpenStream
	/// sets it for uploads, and ExecuteActions sets it after writing that header itself.
	/// </summary>
	private bool _ActionsHeaderSent;

	public override string ToString() { return "DravidorSync synchronization engine"; }

	RemoteFileSet EngineBase.ScanRemoteTree() => OpenStream();
	IFileTable EngineBase.CreateFileTable(IEnumerable<SyncPlan.SyncAction> actions) => SendTransferRequest(actions);
	void EngineBase.TransferFiles(List<SyncPlan.SyncAction> actions, List<LocalPath> files, ref SyncTotals totals) => ExecuteActions(actions, files, ref totals);

	/// <summary>
	/// Opens the channel and blocks until the remote banner arrives, so the session is ready for
	/// OpenStream as soon as construction returns; an early exit of the remote process throws from
	/// here.
	/// </summary>
	public RemoteSyncSession(SshConnection sess, TransferOptions settings, IBaseChannel updater, ClockSettings clock, SyncDefaults options, string remotePath, IStoreProvider profiling)
	{
		_Session = sess;
		runtimeOptions = options;
		_Settings = settings;
		_StatusUpdater = updater;
		_Clock = clock;
		_RemotePath = remotePath;

		CommandResult target = null;
		// With the UploadProfiler flag and a profiling target found, the channel is opened on the
		// target's path, and the target then receives the channel and the real remote path for its
		// report; otherwise the plain remote path is used.
		if ((settings.Flags & global::SyncFlags.UploadProfiler) != 0)
			target = profiling != null ? profiling.FindTarget(_RemotePath) : null;

		string profilingTargetPath = target?.Path;
		if (profilingTargetPath==null) profilingTargetPath=_RemotePath;
		_Channel = _Session.OpenChannel(profilingTargetPath, null, ChannelMode.Default);
		if (target!=null)
			target.PopulateReport(_Channel, _RemotePath);

		_Channel.DirectRead = true;
		WaitForHandshake(_Channel);
	}

	/// <summary>Sends the synchronization parameters to the remote instance of DravidorSync and reads the list of remote files.</summary>
	public RemoteFileSet OpenStream()
	{
		// Parameters are written before the file list is read on the same channel; the reader gets
		// the same timestamp offset that ProtocolWriter.SendFile later adds to outgoing
		// timestamps.
		SendParameters(_Channel);
		RemoteFileSet.RemoteFileSetReader reader = new RemoteFileSet.RemoteFileSetReader(new ProtocolReader(_Channel, 65536), _Settings.Limits.TimestampOffset);
		// Problems raised by the reader are forwarded as warnings through OnProblem.
		reader.Problem += OnProblem;
		RemoteFileSet files = reader.ReadRemoteFileSet();
		// For uploads the header that ExecuteActions would otherwise write is marked as already
		// sent; other directions unlock SendTransferRequest instead.
		if (_Settings.Direction == SyncDirection.Upload)
		{
			_ActionsHeaderSent = true;
			return files;
		}
		_ReceiverSetupComplete = true;
		return files;
	}

	/// <summary>
	/// Streams each action as a command in list order, then waits for the remote process to exit;
	/// failures of individual actions arrive asynchronously through OutputMonitor and become
	/// warnings rather than exceptions.
	/// </summary>
	public void ExecuteActions(List<SyncPlan.SyncAction> actions, List<LocalPath> localFiles, ref SyncTotals totals)
	{
		// Without the flag, the command stream starts with a single byte of value 2 followed by
		// the length-prefixed destination.
		if (!_ActionsHeaderSent)
		{
			List<byte> header = new List<byte>();
			header.Add(2);
			WriteString(header, _Settings.Destination);
			_Channel.WriteStream.Write(header.ToArray(), 0, header.Count);
			_ActionsHeaderSent = true;
		}

		DirectoryReader.FileMetadata[] transferResults = null;
		Dictionary<int, KeyValuePair<string, string>> pendingSymlinks = null;
		// Results are only tracked for the LocalCache trigger: transferResults is indexed by local
		// file index (action.Argument), while pendingSymlinks is keyed by action index.
		if (_Clock != null && _Settings.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache)
		{
			transferResults = new DirectoryReader.FileMetadata[localFiles.Count];
			pendingSymlinks = new Dictionary<int, KeyValuePair<string, string>>();
		}

		OutputMonitor monitor = new OutputMonitor(this, _Channel);
		monitor.LineReceived += line => _StatusUpdater?.ReportWarning(new SyncError { Warning = new SyncWarning(QuickSyncWarningType.StderrLine, line, 0) });
		monitor.OutputCorrupted += () => _StatusUpdater?.ReportWarning(new SyncError { Warning = new SyncWarning(QuickSyncWarningType.RemoteOutputCorrupt, null, 0) });
		// Each FileHeader record from the remote names an action index and an error code; the
		// handler clears that action's stored metadata or pending symlink so it stays out of the
		// cache update below. The lock is needed because this handler is raised from channel data
		// callbacks while the loop below may be adding symlinks.
		monitor.FileAcknowledged += (actionIndex, errorCode) =>
		{
			// Indices outside the action list are ignored.
			if (actionIndex < 0 || actionIndex >= actions.Count)
				return;

			if (transferResults != null)
			{
				if (actions[actionIndex].Action == SyncPlan.ActionType.TransferFile)
					transferResults[actions[actionIndex].Argument] = default(DirectoryReader.FileMetadata);
				else if (actions[actionIndex].Action == SyncPlan.ActionType.CreateRemoteSymlink)
				{
					lock (pendingSymlinks)
						pendingSymlinks.Remove(actionIndex);
				}
			}

			_StatusUpdater?.ReportWarning(new SyncError { Warning = new SyncWarning(GetWarningType(actions[actionIndex].Action), actions[actionIndex].Path, errorCode) });
		};

		using (ProtocolWriter writer = new ProtocolWriter(_Channel, runtimeOptions.BlockSize, _StatusUpdater, _Settings.Limits.TimestampOffset))
		{
			// Starts at -1 and is incremented first, so it equals the action's position, which is
			// the index the remote reports back to FileAcknowledged.
			int index = -1;
			foreach (SyncPlan.SyncAction action in actions)
			{
				index++;
				switch (action.Action)
				{
					case SyncPlan.ActionType.CreateAndEnterDirectory:
						writer.WriteCommandWithPath(RemoteCommand.CreateDirectory, action.Path);
						break;
					case SyncPlan.ActionType.EnterDirectory:
						writer.WriteCommandWithPath(RemoteCommand.EnterDirectory, action.Path);
						break;
					case SyncPlan.ActionType.GoToParentDirectory:
						writer.WriteCommand(RemoteCommand.GoToParent);
						break;
					case SyncPlan.ActionType.TransferFile:
						// A local read failure is reported and the loop goes on; SendFile has
						// already ended the partial file with a zero-length chunk, so later
						// commands stay aligned.
						try
						{
							DirectoryReader.FileMetadata metadata = writer.SendFile(action.Path, localFiles[action.Argument], ref totals);
							if (transferResults != null)
								transferResults[action.Argument] = metadata;
						}
						catch (Exception ex)
						{
							_StatusUpdater?.ReportWarning(new SyncError { Cause = ex, Warning = new SyncWarning(QuickSyncWarningType.CannotReadLocalFile, localFiles[action.Argument].FullPath, 0) });
						}
						break;
					case SyncPlan.ActionType.DeleteTargetFile:
						writer.WriteCommandWithPath(RemoteCommand.DeleteFile, action.Path);
						break;
					case SyncPlan.ActionType.DeleteEmptyTargetDirectory:
						writer.WriteCommandWithPath(RemoteCommand.DeleteEmptyDirectory, action.Path);
						break;
					case SyncPlan.ActionType.DeleteTargetDirectoryRecursively:
						writer.WriteCommandWithPath(RemoteCommand.DeleteDirectoryTree, action.Path);
						break;
					case SyncPlan.ActionType.CreateRemoteSymlink:
						{
							// Symlink actions pack the link path, a newline and the target into
							// Path; only the link path's file name is sent as the command path,
							// followed by the target as a separate string.
							KeyValuePair<string, string> link = TextHelpers.SplitFirst(action.Path, '\n', null, null);
							if (link.Key == null || link.Value == null)
								throw new Exception("Invalid queued symlink: " + action.Path);
							string linkName = SlashPath.GetFileName(link.Key);
							if (pendingSymlinks != null)
							{
								lock (pendingSymlinks)
									pendingSymlinks[index] = link;
							}
							writer.WriteCommandWithPath(RemoteCommand.CreateSymlink, linkName);
							writer.WriteString(link.Value);
							break;
						}
					case SyncPlan.ActionType.PrintStderrMessage:
						writer.WriteCommandWithPath(RemoteCommand.PrintMessage, action.Path);
						break;
				}
			}

			// EndOfCommands and an explicit Flush must come before WaitForExit: the writer is only
			// disposed after the wait, so buffered commands would otherwise still be unsent while
			// the code waits for the remote to exit.
			writer.WriteCommand(RemoteCommand.EndOfCommands);
			writer.Flush();
			monitor.WaitForExit(runtimeOptions.ExitTimeout);
		}

		// Only entries that report IsValid are stored, keyed by local file index; symlinks still
		// pending are recorded with their link path resolved against the local source root.
		if (transferResults != null)
		{
			for (int i = 0; i < transferResults.Length; i++)
			{
				if (transferResults[i].IsValid)
					_Clock.Store(i, transferResults[i]);
			}

			LocalPath root = LocalPath.FromString(_Settings.Source);
			foreach (KeyValuePair<int, KeyValuePair<string, string>> entry in pendingSymlinks)
				_Clock.AddSymlink(root.Combine(entry.Value.Key), entry.Value.Value);
		}
	}

	/// <summary>
	/// Maps an action kind to the warning used when the remote reports that action; kinds without a
	/// mapping, such as PrintStderrMessage, fall back to UnknownRemoteAction.
	/// </summary>
	public static QuickSyncWarningType GetWarningType(SyncPlan.ActionType action)
	{
		switch (action)
		{
			case SyncPlan.ActionType.CreateAndEnterDirectory:
				return QuickSyncWarningType.CannotCreateTargetDirectory;
			case SyncPlan.ActionType.EnterDirectory:
			case SyncPlan.ActionType.GoToParentDirectory:
				return QuickSyncWarningType.UnreadableRemoteDirectory;
			case SyncPlan.ActionType.TransferFile:
				return QuickSyncWarningType.CannotCreateTargetFile;
			case SyncPlan.ActionType.DeleteTargetFile:
				return QuickSyncWarningType.CannotDeleteTargetFile;
			case SyncPlan.ActionType.DeleteEmptyTargetDirectory:
			case SyncPlan.ActionType.DeleteTargetDirectoryRecursively:
				return QuickSyncWarningType.CannotRemoveTargetDirectory;
			case SyncPlan.ActionType.CreateRemoteSymlink:
				return QuickSyncWarningType.CreateSymlinkFailed;
			default:
				return QuickSyncWarningType.UnknownRemoteAction;
		}
	}

	/// <summary>
	/// Tells the remote which files to send: the block size, the byte length of the ID list, then
	/// each TransferFile action's local file index as a 4-byte int, in action order. With three
	/// transfer actions the length field is 12.
	/// </summary>
	public IFileTable SendTransferRequest(IEnumerable<SyncPlan.SyncAction> actions)
	{
		if (!_ReceiverSetupComplete) throw new Exception("Remote DravidorSync instance is not ready to receive the file list");

		List<byte> fileIDMappingBytes = new List<byte>();
		foreach (SyncPlan.SyncAction entry in actions)
			if (entry.Action == SyncPlan.ActionType.TransferFile)
				fileIDMappingBytes.AddRange(BitConverter.GetBytes(entry.Argument));

		int blockSize = runtimeOptions.BlockSize;

		_Channel.WriteStream.Write(BitConverter.GetBytes(blockSize), 0, 4);
		_Channel.WriteStream.Write(BitConverter.GetBytes(fileIDMappingBytes.Count), 0, 4);
		_Channel.WriteStream.Write(fileIDMappingBytes.ToArray(), 0, fileIDMappingBytes.Count);

		// The returned reader rejects any chunk larger than the block size sent here.
		return new RemoteTransferReader(_Channel) { MaxChunkSize = blockSize };
	}

	private static readonly byte[] _HandshakeString = System.Text.Encoding.UTF8.GetBytes("DravidorSync v1.2 Ready\n");

	/// <summary>
	/// Reads one byte at a time into a sliding window no longer than the banner, so any output
	/// before the banner is skipped; it returns once the last bytes equal the banner and throws if
	/// the stream ends first.
	/// </summary>
	private static void WaitForHandshake(Libssh2Channel channel)
	{
		List<byte> readBytes=new List<byte>();
		byte[] buf1=new byte[1];
		while (true)
		{
			if (channel.Stream.Read(buf1, 0, 1) != 1) throw new Exception("Remote DravidorSync instance exited unexpectedly");
			readBytes.Add(buf1[0]);
			while (readBytes.Count>_HandshakeString.Length)
				readBytes.RemoveAt(0);
			if (readBytes.SequenceEqual(_HandshakeString)) break;
		}
	}

	/// <summary>
	/// Builds the parameter block: mode byte, flags as int32, directory-filter count, file-filter
	/// count, length-prefixed destination, then every directory filter followed by every file
	/// filter.
	/// </summary>
	private void SendParameters(Libssh2Channel channel)
	{

		List<byte> buf = new List<byte>();

		SessionMode sessionMode = SessionMode.Default;
		if (this._Settings.Direction == SyncDirection.Upload) sessionMode = SessionMode.Receive;
		buf.Add((byte)sessionMode);

		SyncFlags syncFlags = SyncFlags.None;
		// The settings use the outer SyncFlags type (hence global::), which is translated bit by
		// bit into the nested wire enum; only PreserveAttributes carries over, and RemoteIsSource
		// comes from the direction.
		if ((this._Settings.Flags & global::SyncFlags.PreserveAttributes) == global::SyncFlags.PreserveAttributes)
			syncFlags |= SyncFlags.PreserveAttributes;
		if (this._Settings.Direction == SyncDirection.Upload)
			syncFlags |= SyncFlags.RemoteIsSource;
		buf.AddRange(BitConverter.GetBytes((int)syncFlags));

		// Missing filter lists are sent as empty ones, so both counts are always written.
		var directoryFilters = (_Settings.DirectoryFilters ?? ExcludePattern.Empty);
		var fileFilters = (_Settings.FileFilters ?? ExcludePattern.Empty);

		buf.AddRange(BitConverter.GetBytes(directoryFilters.Length));
		buf.AddRange(BitConverter.GetBytes(fileFilters.Length));

		WriteString(buf, _Settings.Destination);

		foreach (var filter in directoryFilters)
			AddPatternRuleToBinaryHandshake(buf, filter);

		foreach (var filter in fileFilters)
			AddPatternRuleToBinaryHandshake(buf, filter);

		channel.WriteStream.Write(buf.ToArray(),0,buf.Count);
	}

	/// <summary>
	/// Written as single bytes by ProtocolWriter; the values are the wire codes the remote process
	/// reads.
	/// </summary>
	private enum RemoteCommand
	{
		None = 0,
		CreateDirectory = 1,
		EnterDirectory = 2,
		GoToParent = 3,
		SendFile = 4,
		DeleteFile = 5,
		DeleteEmptyDirectory = 6,
		DeleteDirectoryTree = 7,
		CreateSymlink = 8,
		PrintMessage = 9,
		EndOfCommands = 10,
	}

	[Flags]
	private enum SyncFlags
	{
		None = 0x00,
		PreserveAttributes = 0x01,
		RemoteIsSource = 0x02
	}

	private enum SessionMode
	{
		Default = 0,
		Receive = 1,
		Send = 2
	}

	/// <summary>
	/// Tag byte at the start of each binary record on the remote's main output: FileHeader records
	/// take 12 bytes and Acknowledgment records 4, while NoData is treated as corrupt by
	/// OutputMonitor.
	/// </summary>
	private enum ResponseKind
	{
		NoData = 0,
		FileHeader = 1,
		Acknowledgment = 2
	}

	/// <summary>
	/// Each rule is an int32 include flag (1 for Include, 0 otherwise) followed by the pattern
	/// text; a rule without a parsed pattern is sent as .*, which matches everything.
	/// </summary>
	private static void AddPatternRuleToBinaryHandshake(List<byte> buf, ExcludePattern pr)
	{
		buf.AddRange(BitConverter.GetBytes(pr.Action == QuickSyncAction.Include ? 1 : 0));
		WriteString(buf, pr.Parsed?.ToString() ?? ".*");
	}

	/// <summary>
	/// The length prefix counts UTF-8 bytes, not characters: "é" is one character but two bytes.
	/// </summary>
	private static void WriteString(List<byte> buf, string str)
	{
		byte[] encoded = Encoding.UTF8.GetBytes(str);
		buf.AddRange(BitConverter.GetBytes(encoded.Length));
		buf.AddRange(encoded);
	}

	public void Dispose()
	{
		_Channel.Dispose();
	}

	private void OnProblem(SyncWarning warning)
	{
		_StatusUpdater?.ReportWarning(new SyncError { Warning = warning });
	}

	public class RemoteSyncException : Exception
	{
		public RemoteSyncException(string msg)
			: base(msg)
		{ }
	}

	/// <summary>
	/// Reads files the remote sends after SendTransferRequest, one at a time; because all files
	/// share one ProtocolReader, each file's chunks must be read to the end before the next
	/// OpenFile.
	/// </summary>
	private class RemoteTransferReader : IFileTable, IDisposable
	{
		/// <summary>
		/// Fixed marker value that must follow the last file; Dispose checks for it.
		/// </summary>
		private const int _BinaryEOF = 1162760004;

		private ProtocolReader _Reader;
		/// <summary>
		/// True while a file with data is open and its zero-length terminating chunk has not yet
		/// been read.
		/// </summary>
		private bool _DelayedEOFDetected;
		private byte[] _MessageBuffer = new byte[12];
		public int MaxChunkSize;

		public RemoteTransferReader(Libssh2Channel channel)
		{
			_Reader = new ProtocolReader(channel, 1048576);
		}

		public void Dispose()
		{
			// Disposing consumes the trailing marker, so it must only happen after every file has
			// been read; any other value means the stream is misaligned.
			int signalledEOF = _Reader.ReadInt32();
			if (signalledEOF != _BinaryEOF) throw new Exception("Expected end of remote DravidorSync stream, got " + signalledEOF);
		}

		public IStreamReader OpenFile(int newID)
		{
			if (_DelayedEOFDetected) throw new Exception("The previous file transfer is still in progress");
			// Header layout: file ID, error code, then the timestamp as int32; the ID must equal
			// the one the caller asks for.
			_Reader.ReadExactly(_MessageBuffer, 12);
			int idToUpload = BitConverter.ToInt32(_MessageBuffer, 0);
			if (idToUpload != newID) throw new Exception(string.Format("Remote DravidorSync sent unexpected fileID: {0}, expected {1}", idToUpload, newID));
			int errorCode = BitConverter.ToInt32(_MessageBuffer, 4);
			DirectoryReader.FileMetadata fakeFSEntry = new DirectoryReader.FileMetadata(0L, BitConverter.ToInt32(_MessageBuffer, 8));

			// A nonzero error code means no chunks follow for this file, so the next OpenFile may
			// run right away.
			_DelayedEOFDetected = errorCode == 0;
			return new RemoteFileReader(this, fakeFSEntry, errorCode);
		}

		private class RemoteFileReader : IStreamReader, IDisposable
		{
			private RemoteTransferReader _Owner;
			private bool _ReachedEOF;
			private readonly int _ErrorCode;
			private readonly long _Timestamp;

			public int ErrorCode { get { return _ErrorCode; } }
			public long Timestamp { get { return _Timestamp; } }

			public RemoteFileReader(RemoteTransferReader owner, DirectoryReader.FileMetadata fakeRemoteEntry, int errorCode)
			{
				_Owner = owner;
				_Timestamp = fakeRemoteEntry.Timestamp;
				_ErrorCode = errorCode;
				// Failed files start at EOF, so ReadBlock returns 0 and Dispose does not throw.
				if (errorCode != 0) _ReachedEOF = true;
			}

			public void Dispose()
			{
				if (!_ReachedEOF)
					throw new Exception("Remote file stream deleted before reaching EOF. The remaining stream will be unreadable.");
			}

			/// <summary>
			/// Each chunk is an int32 length followed by that many bytes; a zero length ends the
			/// file and frees the owner for the next OpenFile. A caller's buffer that is null or
			/// too small is replaced, so the chunk always fits.
			/// </summary>
			public int ReadBlock(ref byte[] buffer)
			{
				if (_ReachedEOF) return 0;
				int nextChunk = _Owner._Reader.ReadInt32();
				// Lengths outside 0 to MaxChunkSize mean the stream is misaligned, and they are
				// rejected before any allocation.
				if (nextChunk < 0 || nextChunk > _Owner.MaxChunkSize)
					throw new Exception(string.Format("Remote DravidorSync sent an invalid chunk size: {0}", nextChunk));
				if (buffer == null || buffer.Length < nextChunk) buffer = new byte[nextChunk];
				if (nextChunk == 0)
				{
					_ReachedEOF = true;
					_Owner._DelayedEOFDetected = false;
				}
				_Owner._Reader.ReadExactly(buffer, nextChunk);
				return nextChunk;
			}
		}
	}

	/// <summary>
	/// Collects outgoing command bytes in a 128 KiB array and writes them to the channel in large
	/// blocks; Flush or Dispose is required to send the tail.
	/// </summary>
	private class ProtocolWriter : IDisposable
	{
		private IBaseChannel _StatusUpdater;
		private int _TimestampOffset;
		private Libssh2Channel _Channel;
		private int _BufferedCount;
		/// <summary>
		/// Holds one block read from the local file, sized to the session block size.
		/// </summary>
		private readonly byte[] _ReadBuffer;
		private long _TotalBytesSent;
		private byte[] _WriteBuffer = new byte[131072];

		public ProtocolWriter(Libssh2Channel channel, int blockSize, IBaseChannel updater, int timestampOffset)
		{
			_StatusUpdater = updater;
			_TimestampOffset = timestampOffset;
			_Channel = channel;
			_ReadBuffer = new byte[blockSize];
		}

		/// <summary>
		/// A count of -1 means the whole array. Data at least as large as the buffer skips the
		/// buffer only when nothing is pending, which keeps byte order; otherwise it fills the
		/// buffer and writes it out each time it is full. Example: with 10 bytes pending and 200000
		/// to write, 131062 are copied and flushed, and the remaining 68938 stay buffered.
		/// </summary>
		private void WriteBytes(byte[] data, int offset = 0, int count = -1)
		{
			if (count == -1)
				count = data.Length;

			while (count > 0)
			{
				if (count >= _WriteBuffer.Length && _BufferedCount == 0)
				{
					_Channel.Stream.Write(data, offset, count);
					return;
				}

				while (_BufferedCount < _WriteBuffer.Length && count > 0)
				{
					_WriteBuffer[_BufferedCount++] = data[offset++];
					count--;
				}

				if (_BufferedCount == _WriteBuffer.Length)
				{
					_Channel.Stream.Write(_WriteBuffer, 0, _BufferedCount);
					_BufferedCount = 0;
				}
			}
		}

		public void Flush()
		{
			if (_BufferedCount > 0)
			{
				_Channel.Stream.Write(_WriteBuffer, 0, _BufferedCount);
				_BufferedCount = 0;
			}
		}

		public void Dispose()
		{
			Flush();
		}

		public void WriteCommandWithPath(RemoteCommand command, string path)
		{
			WriteBytes(new byte[] { (byte)command });
			WriteString(path);
		}

		public void WriteCommand(RemoteCommand command)
		{
			WriteBytes(new byte[] { (byte)command });
		}

		public void WriteString(string str)
		{
			byte[] encoded = Encoding.UTF8.GetBytes(str ?? "");
			WriteInt(encoded.Length);
			WriteBytes(encoded, 0, encoded.Length);
		}

		public void WriteInt(int value)
		{
			WriteBytes(BitConverter.GetBytes(value));
		}

		/// <summary>
		/// Sends one file: command byte, timestamp seconds plus the offset, mode (493 when no
		/// context supplies one), remote path, then chunks each prefixed by its length and ended by
		/// a zero length. Returns the byte count and timestamp for the cache.
		/// </summary>
		public DirectoryReader.FileMetadata SendFile(string remotePath, LocalPath localPath, ref SyncTotals totals)
		{
			// If opening fails, the exception leaves before any command byte is written, so the
			// stream holds no half-sent record.
			using (DirectoryReader.FileReader reader = DirectoryReader.OpenFile(localPath, DirectoryReader.FileOpenMode.Read))
			{
				long timestamp = reader.GetTimestamp();
				DirectoryReader.FileMetadata metadata = new DirectoryReader.FileMetadata(0L, timestamp);
				long bytesRead = 0;

				WriteCommand(RemoteCommand.SendFile);
				WriteInt(metadata.TimestampSeconds + _TimestampOffset);
				int? mode = _StatusUpdater?.Context?.GetMode(localPath);
				WriteInt(mode ?? 493);
				WriteString(remotePath);

				while (true)
				{
					try
					{
						int done = reader.Read(_ReadBuffer, _ReadBuffer.Length);
						bytesRead += done;
						WriteInt(done);
						if (done == 0)
						{
							totals.FilesCopied++;
							return new DirectoryReader.FileMetadata(bytesRead, metadata.Timestamp);
						}

						WriteBytes(_ReadBuffer, 0, done);
						_TotalBytesSent += done;
						_StatusUpdater?.ReportProgress(new SyncProgress { CurrentFile = remotePath, BytesDone = _TotalBytesSent, BytesTotal = totals.BytesCopied, Stage = ImportMode.Merge });
					}
					catch
					{
						WriteInt(0);
						throw;
					}
				}
			}
		}
	}

	/// <summary>
	/// Listens to channel callbacks during ExecuteActions: stream 1 text is split into lines, other
	/// data is parsed as binary response records, and Closed releases WaitForExit.
	/// </summary>
	private class OutputMonitor
	{
		private RemoteSyncSession _Owner;
		private bool _Corrupted;
		private ManualResetEvent _ExitEvent = new ManualResetEvent(false);
		private LineSplitter _LineSplitter = new LineSplitter();
		/// <summary>
		/// Bytes of a record not yet complete, carried over between callbacks.
		/// </summary>
		private List<byte> _Pending = new List<byte>();
		private DateTime _StartTime = DateTime.Now;

		public event Action<string> LineReceived;
		public event Action OutputCorrupted;
		public event Action<int, int> FileAcknowledged;

		public OutputMonitor(RemoteSyncSession owner, Libssh2Channel channel)
		{
			_Owner = owner;
			channel.DataReceived += OnOutputReceived;
			channel.Closed += OnClosed;
			channel.ReadAsyncEnabled = true;
		}

		private void OnClosed(object sender)
		{
			_ExitEvent.Set();
		}

		internal void OnOutputReceived(object sender, byte[] data, int offset, int count, int streamId)
		{
			try
			{
				// Stream id 1 is the SSH extended-data (stderr) stream; LineSplitter keeps partial
				// lines and split UTF-8 sequences until the rest arrives.
				if (streamId == 1)
				{
					foreach (string line in _LineSplitter.AppendAndSplit(data, offset, count))
						LineReceived?.Invoke(line);
				}
				else if (!_Corrupted)
				{
					for (int i = 0; i < count; i++)
						_Pending.Add(data[offset + i]);

					int pos = 0;
					while (pos < _Pending.Count && !_Corrupted)
					{
						byte[] bytes = _Pending.ToArray();
						// Records are parsed from the front, and an incomplete one breaks out to
						// wait for more bytes. In a FileHeader the tag is at byte 0, the action
						// index at 4 and the error code at 8; bytes 1 to 3 are skipped.
						ResponseKind kind = (ResponseKind)_Pending[pos];
						if (kind == ResponseKind.FileHeader)
						{
							if (pos + 12 > _Pending.Count)
								break;
							pos += 12;
							int actionIndex = BitConverter.ToInt32(bytes, pos - 8);
							int errorCode = BitConverter.ToInt32(bytes, pos - 4);
							FileAcknowledged?.Invoke(actionIndex, errorCode);
						}
						else if (kind == ResponseKind.Acknowledgment)
						{
							if (pos + 4 > _Pending.Count)
								break;
							pos += 4;
						}
						else
						{
							// After an unknown tag the rest of the binary stream cannot be parsed,
							// so it is reported once and all later binary data is ignored.
							_Corrupted = true;
							OutputCorrupted?.Invoke();
							pos++;
						}
					}

					// Consumed bytes are dropped so the next callback resumes at a record
					// boundary.
					if (pos > 0)
						_Pending.RemoveRange(0, pos);
				}
			}
			catch (Exception ex)
			{
				// A handler exception is reported as an output line and stops binary parsing
				// instead of escaping into the channel callback.
				LineReceived?.Invoke("Failed to process DravidorSync output: " + ex.Message);
				_Corrupted = true;
			}
		}

		/// <summary>
		/// Restarts the clock and waits for Closed in slices of half the timeout; with 10000 ms it
		/// waits 5000 ms at a time and throws once more than 10000 ms have passed without the
		/// channel closing.
		/// </summary>
		public void WaitForExit(int timeout)
		{
			_StartTime = DateTime.Now;
			do
			{
				if (_ExitEvent.WaitOne(timeout / 2))
					return;
			}
			while (!((DateTime.Now - _StartTime).TotalMilliseconds > timeout));

			throw new Exception("Remote DravidorSync session did not exit within the timeout");
		}
	}
}
