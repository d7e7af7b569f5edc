using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ManagedLibSSH2
{
	public enum AuthType { Password = 0, PublicKey = 1 }

	public enum PublicKeyType { Default = 0, RSA, DSA }
}

public interface ISshKey
{
	string AlgorithmName { get; }
	string KeyContainerName { get; }
	AuthenticationKey[] Signers { get; }
	byte[] PublicKeyBlob();
	void SaveKey(FileStream stream);
	void LoadKey(FileStream stream);
	void Regenerate();
}

//The managed side of LIBSSH2_USERAUTH_PUBLICKEY_SIGN_FUNC. Each signer's blob carries its algorithm name.
public interface AuthenticationKey
{
	/// <summary>
	/// pSignature should come from LibSsh2Native.Malloc, since libssh2 frees it with the session's
	/// allocator.
	/// </summary>
	int SignData(IntPtr pSession, out IntPtr pSignature, out IntPtr iSigSize, byte[] pData, int dataLength, IntPtr iAgentPtr);
	byte[] PublicKeyBlob();
}

//Values of LIBSSH2_KNOWNHOST_CHECK_*
public enum KnownHostCheckResult { Match = 0, Mismatch = 1, NotFound = 2, Failure = 3 }

//Value of libssh2_channel_handle_extended_data2(): Normal delivers stderr separately, Merge mixes it into stdout.
public enum ChannelMode
{
	/// <summary>
	/// Names with equal values are aliases and compare equal, so ToString may print any of them.
	/// </summary>
	Normal = 0, Default = 0, CreateNewOrTruncate = 0, a = 0,
	Ignore = 1,
	Merge = 2, TerminalEncoding = 2, Application = 2, Command = 2,
}

public interface IChunkReader
{
	void ReadChunk(ref byte[] buffer, ref bool gotError, ref int bytesRead, List<ThreadStart> deferred);
}

public interface IChannelHandle
{
}

public delegate void ChannelDataHandler(object sender, byte[] data, int offset, int count, int stream);
public delegate void ObjectHandler(object sender);

//Reason of an UploadException
public enum Priority { Other = 0, Low, BelowNormal, Normal, AboveNormal, High }

public interface IProjectNamedException
{
	Exception WithProjectName(string projectName);
}
