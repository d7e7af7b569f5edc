namespace ManagedLibSSH2.QuickSync
{
	public enum QuickSyncAction
	{
		/// <summary>
		/// ParseMask yields Exclude for a mask with a leading '-' and Include otherwise.
		/// </summary>
		Include,
		Exclude
	}

	//The values are also the FileEntry2.Type codes of DirectoryReader
	public enum QuickSyncWarningType
	{
		/// <summary>
		/// Members are numbered from 0 by position, so new ones go at the end to keep the codes
		/// stable.
		/// </summary>
		UnreadableRemoteDirectory,
		UnreadableSourceSymlink,
		CannotCreateTargetDirectory,
		CannotDeleteTargetFile,
		CannotRemoveTargetDirectory,
		CannotExpandRecursiveDirectorySymlink,
		CreateSymlinkFailed,
		CreateHardlinkFailed,
		CopyFileFailed,
		UnreadableLocalDirectory,
		CannotUpdateLocalFile,
		CannotCreateTargetFile,
		CannotReadLocalFile,
		CannotReadRemoteFile,
		StderrLine,
		UnknownRemoteAction,
		CannotStatLocalSymlink,
		RemoteOutputCorrupt,
		RemoteCommandFailed,
		SkippingUnsupportedPath,
		UsingSlowEngine
	}

	public enum QuickSyncOverwriteTrigger
	{
		Auto,
		Always,
		OnlyIfMissing,
		Stat,		//compare size and modification time
		LocalCache	//trust the ClockSettings of the last upload instead of scanning the remote side
	}
}
