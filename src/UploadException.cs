/*
 * Describes failed uploads. The Priority value passed as the reason picks one of five fixed
 * messages, or a generic one, filled in from the remote path, host and user. An optional
 * project-name sentence is appended.
 */
using System;

public struct UploadPathContext {
	public readonly string RemotePath;
	public readonly string Host;
	public readonly string User;

	public UploadPathContext(string remotePath, string host, string user) {
		RemotePath = remotePath;
		Host = host;
		User = user;
	}
}

public class UploadException : Exception, IProjectNamedException {
	public readonly UploadPathContext Info;
	public readonly Priority Reason;

	public UploadException(UploadPathContext info, Priority reason, string projectName = null)
		: base(BuildMessage(info, reason, projectName)) {
		Info = info;
		Reason = reason;
	}

	private static string BuildMessage(UploadPathContext info, Priority reason, string projectName) {
		string suffix = "";
		if (!string.IsNullOrEmpty(projectName))
			suffix = " Related project name: " + projectName + ".";
		return DescribeReason(info, reason) + suffix;
	}

	private static string DescribeReason(UploadPathContext info, Priority reason) {
		switch (reason) {
			case Priority.Low:
				return "Remote file path is empty.";
			case Priority.BelowNormal:
				return "Remote file path ('" + info.RemotePath + "') ends with '/'. The path should point to a file, not directory.";
			case Priority.Normal:
				return "Remote file path ('" + info.RemotePath + "') is not absolute.";
			case Priority.AboveNormal:
				return "The '" + info.RemotePath + "' file on '" + info.Host + "' is not writable by '" + info.User + "'. Please double-check file permissions or try deleting it with sudo.";
			case Priority.High:
				// Only this case names the parent directory, taken from SlashPath.GetDirectory,
				// rather than the file path.
				return "The '" + SlashPath.GetDirectory(info.RemotePath) + "' directory on '" + info.Host + "' is not writable by '" + info.User + "'. Please double-check file permissions or try deleting it with sudo.";
			default:
				return "Failed to upload " + info.RemotePath + ".";
		}
	}

	/// <summary>
	/// The message is built once in the constructor, so adding a project name needs a new exception
	/// with the same path context and reason.
	/// </summary>
	public Exception WithProjectName(string projectName) {
		return new UploadException(Info, Reason, projectName);
	}
}
