/*
 * Edits ~/.ssh/authorized_keys on the remote host through shell commands run over an SshSession. A
 * key is matched by the Base64 of its blob as a fixed string, so any line containing it counts. A
 * null result from RunCommandLines is taken as failure.
 */
using System;

//Manages a public key in ~/.ssh/authorized_keys on the remote machine
public static class PublicKeyAuthenticator
{
	public static bool IsAuthorized(SshSession session, byte[] publicKeyBlob)
	{
		// `grep -q` prints nothing, so only whether the command result is null matters here.
		return session.RunCommandLines("grep -q -F " + SshSession.QuoteShellArgument(Convert.ToBase64String(publicKeyBlob)) + " ~/.ssh/authorized_keys") != null;
	}

	public static void Add(SshSession session, string authorizedKeyLine)
	{
		// The commands are joined by `&&`, so each later step runs only if the one before it
		// succeeded. The directory and file permissions are tightened after the key is appended.
		if (session.RunCommandLines("mkdir -p ~/.ssh && chmod 700 ~/.ssh && echo " + SshSession.QuoteShellArgument(authorizedKeyLine) + " >> ~/.ssh/authorized_keys && chmod 600 ~/.ssh/authorized_keys") == null)
			throw new Exception("Cannot add the public key to ~/.ssh/authorized_keys");
	}

	public static void Remove(SshSession session, byte[] publicKeyBlob)
	{
		// Every line except those containing the key is written to a temporary file, which then
		// replaces authorized_keys.
		if (session.RunCommandLines("cd ~/.ssh && { grep -v -F " + SshSession.QuoteShellArgument(Convert.ToBase64String(publicKeyBlob)) + " authorized_keys > authorized_keys.tmp; mv authorized_keys.tmp authorized_keys && chmod 600 authorized_keys; }") == null)
			throw new Exception("Cannot remove the public key from ~/.ssh/authorized_keys");
	}
}
