/*
 * Describes a single sync problem by its kind, its path and a system error code, and formats it as
 * a readable message. It can be built from a FileEntry2 reported by the sync library, or from
 * explicit values. ToString joins the kind's description, the quoted path and an optional error
 * code suffix.
 */
using ManagedLibSSH2.QuickSync;

public struct SyncWarning
{
    public QuickSyncWarningType Type;
    public string Path;
    public int ErrorCode;

    public SyncWarning(FileEntry2 warning)
    {
        Path = warning.PathFromSourceRoot;
        ErrorCode = warning.SystemErrorCode;
        // The cast does not check the number, so a value with no matching enum member reaches the
        // default arm of ErrorTypeDescription and prints as that number.
        Type = (QuickSyncWarningType)warning.Type;
    }

    public SyncWarning(QuickSyncWarningType type, string path, int errorCode)
    {
        Type = type;
        Path = path;
        ErrorCode = errorCode;
    }

    /// <summary>
    /// A zero error code is treated as absent and gives an empty suffix; a code of 13 gives ",
    /// error code 13".
    /// </summary>
    public string ErrorCodeSuffix => ErrorCode == 0 ? "" : $", error code {ErrorCode}";

    /// <summary>
    /// Maps the known kinds to English text; both file-read failures share one message, and any
    /// kind not listed falls back to the enum name.
    /// </summary>
    private string ErrorTypeDescription => Type switch
    {
        QuickSyncWarningType.UnreadableRemoteDirectory => "Unreadable remote directory",
        QuickSyncWarningType.UnreadableSourceSymlink => "Unreadable symbolic link",       
        QuickSyncWarningType.CannotCreateTargetDirectory => "Failed to create target directory",
        QuickSyncWarningType.CannotDeleteTargetFile => "Failed to delete target file",
        QuickSyncWarningType.CannotRemoveTargetDirectory => "Failed to remove target directory",
        QuickSyncWarningType.CannotExpandRecursiveDirectorySymlink => "Failed to expand directory symlink",
        QuickSyncWarningType.CreateSymlinkFailed => "Failed to create symlink",
        QuickSyncWarningType.CreateHardlinkFailed => "Failed to create hardlink",
        QuickSyncWarningType.CopyFileFailed => "Failed to copy file",
        QuickSyncWarningType.UnreadableLocalDirectory => "Unreadable local directory",
        QuickSyncWarningType.CannotUpdateLocalFile => "Failed to update file",
        QuickSyncWarningType.CannotCreateTargetFile => "Failed to create file",
        QuickSyncWarningType.CannotReadLocalFile or QuickSyncWarningType.CannotReadRemoteFile => "Failed to read file",
        QuickSyncWarningType.StderrLine => "Stderr line received",
        QuickSyncWarningType.UnknownRemoteAction => "Unknown remote action",
        QuickSyncWarningType.CannotStatLocalSymlink => "Failed to resolve local symlink",
        QuickSyncWarningType.RemoteOutputCorrupt => "Remote output is corrupt",
        QuickSyncWarningType.RemoteCommandFailed => "Remote command failed",
        QuickSyncWarningType.SkippingUnsupportedPath => "Skipping unsupported path",
        QuickSyncWarningType.UsingSlowEngine => "Using slow synchronization engine",
        _ => Type.ToString()
    };

    /// <summary>
    /// For example CopyFileFailed on path a/b with code 5 renders as: Failed to copy file 'a/b',
    /// error code 5.
    /// </summary>
    public override string ToString() => $"{ErrorTypeDescription} '{Path}'{ErrorCodeSuffix}";
}
