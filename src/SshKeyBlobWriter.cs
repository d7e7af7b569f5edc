/*
 * Holds DSA and RSA keys in Windows CryptoAPI key containers and hands them to libssh2 as SSH
 * public-key blobs and signing callbacks. Both key classes build blobs the same way: a
 * length-prefixed algorithm name followed by the key numbers as SSH mpints written by
 * AppendSshMpint. Signing hashes the data, signs the hash and copies the signature into memory
 * allocated through the session, returning 0 on success or -1. Keys can be saved to and loaded
 * from XML with their private parts, and Regenerate replaces a container's key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using ManagedLibSSH2;

public class SshKeyBlobWriter {
	/// <summary>
	/// Appends an SSH mpint: a 4-byte big-endian length, then the number. When the top bit is set,
	/// one leading zero byte is added so the value stays positive. That byte needs no explicit
	/// write because Array.Resize zero-fills, and the number is copied to the tail. For example,
	/// {0x80, 0x01} appends 00 00 00 03 00 80 01. Expects at least one byte.
	/// </summary>
	public static void AppendSshMpint(ref byte[] dest, byte[] bigEndianNumber) {
		var length = bigEndianNumber.Length;
		if ((bigEndianNumber[0] & 0x80) != 0)
			length++;
		var pos = dest.Length;
		Array.Resize(ref dest, dest.Length + length + 4);
		BitConverter.GetBytes((IPAddress.HostToNetworkOrder(length))).CopyTo(dest, pos);
		bigEndianNumber.CopyTo(dest, dest.Length - bigEndianNumber.Length);
	}
}

public static class PublicKeyExtensions {
	public static string ToAuthorizedKeyLine(this ISshKey key, string comment) {
		// Produces an authorized_keys-style line: algorithm name, base64 of the public-key blob,
		// and the comment, separated by spaces.
		return key.AlgorithmName + " " + Convert.ToBase64String(key.PublicKeyBlob()) + " " + comment;
	}

	public static PublicKeyType OrDefault(this PublicKeyType type, PublicKeyType fallback) {
		// Treats the enum's zero value as unset and substitutes fallback.
		if (type == default(PublicKeyType))
			return fallback;
		return type;
	}
}

/// <summary>
/// Wraps a DSA key in SSH-compatible managed code.
/// </summary>
public class DsaSshKey:SshKeyBlobWriter, ISshKey, AuthenticationKey {
	DSACryptoServiceProvider dsa;

	public AuthenticationKey[] Signers { get; }

	public DsaSshKey(string containerName, bool create = true) {
		dsa_container = containerName;
		dsa = OpenDSA(dsa_container, create);
		// The key is its own only signer, so DSA offers only ssh-dss signatures. dsa is null when
		// create is false and OpenDSA returns null.
		Signers = new DsaSshKey[] { this };
	}

	/// <summary>
	/// Opens the DSA key container, either creating it or loading an existing one.
	/// Returns null if the container could not be opened in the given mode.
	/// </summary>
	/// <param name="containerName">String that specifies the container name to be worked with.</param>
	private static DSACryptoServiceProvider OpenDSA(string containerName, bool create = true) {
		var cp = new CspParameters() { KeyContainerName = containerName, ProviderType = 0x0d };
		if (!create) cp.Flags |= CspProviderFlags.UseExistingKey;
		try {
			return new DSACryptoServiceProvider(cp);
		} catch (CryptographicException e) {
			// With create false, this one HRESULT yields null. Any other CryptographicException,
			// or this HRESULT with create true, becomes CorruptKeyContainerException.
			// Non-cryptographic exceptions yield null.
			if (System.Runtime.InteropServices.Marshal.GetHRForException(e) == -2146893802 && !create) 
				return null; //The caller will treat this as open error
			throw new CorruptKeyContainerException(e);
		} catch {
			return null;
		}
	}

	public string AlgorithmName { get { return "ssh-dss"; } }
	readonly string dsa_container;
	public string KeyContainerName { get { return dsa_container; } }

	public int SignData(IntPtr pSession, out IntPtr pSignature, out IntPtr iSigSize,
		byte[] pData, int dataLength, IntPtr iAgentPtr) {
		// The out values are zeroed first so they are assigned on every path. SHA-1 hashes pData,
		// and any exception returns -1 to libssh2.
		pSignature = IntPtr.Zero;
		iSigSize = IntPtr.Zero;
		try {

			using(SHA1 hasher = new SHA1CryptoServiceProvider()) {
				hasher.Initialize();
				byte[] hash = hasher.ComputeHash(pData);
				byte[] sig = dsa.CreateSignature( hash);

				iSigSize = new IntPtr(sig.Length);
				// libssh2 receives a raw pointer and size, so the signature is copied into a
				// buffer allocated through the session rather than handed over as a managed array.
				pSignature = LibSsh2Native.Malloc(pSession, iSigSize);
				System.Runtime.InteropServices.Marshal.Copy(sig, 0, pSignature, (int)iSigSize);
				return 0; //CALLBACK_SUCCEEDED
			}
		} catch {
			return -1;
		}
	}

	/// <summary>
	/// Layout: 00 00 00 07 "ssh-dss", then P, Q, G and Y as mpints, in the order the ssh-dss format
	/// defines.
	/// </summary>
	public byte[] PublicKeyBlob() {
		DSAParameters p = dsa.ExportParameters(false);
		byte[] result = Encoding.UTF8.GetBytes(AlgorithmName);
		byte[] newResult = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(result.Length));
		Array.Resize(ref newResult, newResult.Length + result.Length);
		result.CopyTo(newResult, newResult.Length - result.Length);
		AppendSshMpint(ref newResult, p.P);
		AppendSshMpint(ref newResult, p.Q);
		AppendSshMpint(ref newResult, p.G);
		AppendSshMpint(ref newResult, p.Y);
		return newResult;
	}

	public void SaveKey(FileStream w) {
		// Passing true exports the private parameters as well, so the XML holds the full private
		// key.
		DSAParameters parameters = dsa.ExportParameters(true);

		XmlSerializer ser = new XmlSerializer(typeof(DSAParameters));
		ser.Serialize(w, parameters);
	}

	public void LoadKey(FileStream r) {
		XmlSerializer ser = new XmlSerializer(typeof(DSAParameters));
		DSAParameters parameters = (DSAParameters)ser.Deserialize(r);
		dsa.ImportParameters(parameters);
	}


	public void Regenerate() {
		// Turning off persistence before Clear removes the key from the container. Reopening with
		// create true then makes a fresh key under the same name.
		dsa.PersistKeyInCsp = false;
		dsa.Clear();
		dsa=OpenDSA(dsa_container);
	}
}
/// <summary>
/// Wraps an RSA key in SSH-compatible managed code.
/// </summary>
public class RsaSshKey:SshKeyBlobWriter, ISshKey {
	RSACryptoServiceProvider rsa;
	readonly int size;
	public AuthenticationKey[] Signers { get; }

	public RsaSshKey(string containerName, int size, bool create = true) {
		rsa_container = containerName;
		this.size = size;
		rsa = CreateRsaProvider(rsa_container, this.size, create);
		// All three signers share this key but use different hashes and report their own algorithm
		// names: rsa-sha2-512, then rsa-sha2-256, then ssh-rsa with SHA-1.
		Signers = new RsaSignatureAlgorithm[] {
			new RsaSignatureAlgorithm(this, "rsa-sha2-512", "SHA512"),
			new RsaSignatureAlgorithm(this, "rsa-sha2-256", "SHA256"),
			new RsaSignatureAlgorithm(this, AlgorithmName, "SHA1")
		};
	}

	/// <summary>
	/// Opens the RSA key container, either creating it or loading an existing one.
	/// Returns null if the container could not be opened in the given mode.
	/// </summary>
	/// <param name="containerName">String that specifies the container name to be worked with.</param>
	/// <param name="size">Size of the RSA key.</param>
	public static RSACryptoServiceProvider CreateRsaProvider(string containerName, int size, bool create = true) {
		var cp = new CspParameters() { KeyContainerName = containerName, ProviderType = 0x01 };
		if (!create) cp.Flags |= CspProviderFlags.UseExistingKey;
		try {
			return new RSACryptoServiceProvider(size, cp);
		} catch(CryptographicException e) {
			// Same null-or-throw rules as OpenDSA, except that corruption is raised as a plain
			// Exception.
			if (System.Runtime.InteropServices.Marshal.GetHRForException(e) == -2146893802 && !create)
				return null; //The caller will treat this as open error
			throw new Exception("Cryptographic container is corrupt (" + e.Message + "). Consider resetting containers by emptying %APPDATA%\\Microsoft\\Crypto.", e);
		} catch {
			return null;
		}
	}

	public string AlgorithmName { get { return "ssh-rsa"; } }
	readonly string rsa_container;
	public string KeyContainerName { get { return rsa_container; } }

	public byte[] PublicKeyBlob() {
		return PublicKeyBlob(AlgorithmName);
	}

	/// <summary>
	/// Only the algorithm name changes between signers; the exponent and modulus stay the same. For
	/// rsa-sha2-256, the blob starts 00 00 00 0C followed by the 12 name bytes.
	/// </summary>
	byte[] PublicKeyBlob(string algorithm) {
		RSAParameters p = rsa.ExportParameters(false);

		byte[] result = Encoding.UTF8.GetBytes(algorithm);
		byte[] newResult = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(result.Length));
		Array.Resize(ref newResult, newResult.Length + result.Length);
		result.CopyTo(newResult, newResult.Length - result.Length);
		AppendSshMpint(ref newResult, p.Exponent);
		AppendSshMpint(ref newResult, p.Modulus);
		return newResult;
	}

	public void SaveKey(FileStream w) {
		RSAParameters parameters = rsa.ExportParameters(true);

		XmlSerializer ser = new XmlSerializer(typeof(RSAParameters));
		ser.Serialize(w, parameters);
	}

	public void LoadKey(FileStream r) {
		XmlSerializer ser = new XmlSerializer(typeof(RSAParameters));
		RSAParameters parameters = (RSAParameters)ser.Deserialize(r);
		rsa.ImportParameters(parameters);
	}


	public void Regenerate() {
		rsa.PersistKeyInCsp = false;
		rsa.Clear();
		// Reuses the key size given at construction.
		rsa=CreateRsaProvider(rsa_container, this.size, true);
	}

	/// <summary>
	/// Ties the RsaSshKey to one signature algorithm name and hash name.
	/// </summary>
	class RsaSignatureAlgorithm: AuthenticationKey {
		private readonly RsaSshKey k_;
		private readonly string algorithm_;
		private readonly string hash_;

		public RsaSignatureAlgorithm(RsaSshKey k, string algorithm, string hash) {
			k_ = k;
			algorithm_ = algorithm;
			hash_ = hash;
		}

		public int SignData(IntPtr pSession, out IntPtr pSignature, out IntPtr iSigSize, byte[] pData, int dataLength, IntPtr iAgentPtr) {
			pSignature = IntPtr.Zero;
			iSigSize = IntPtr.Zero;
			try {
				// Each call copies the full private parameters into a fresh RSA object and signs
				// the hash with PKCS#1 v1.5 under the named hash.
				using(HashAlgorithm hasher = HashAlgorithm.Create(hash_)) {
					using(RSA rsa = RSA.Create()) {
						byte[] hash = hasher.ComputeHash(pData);
						rsa.ImportParameters(k_.rsa.ExportParameters(true));
						RSAPKCS1SignatureFormatter rsaFormatter = new RSAPKCS1SignatureFormatter(rsa);
						rsaFormatter.SetHashAlgorithm(hash_);

						byte[] sig = rsaFormatter.CreateSignature(hash);


						iSigSize = new IntPtr(sig.Length);
						pSignature = LibSsh2Native.Malloc(pSession, iSigSize);
						System.Runtime.InteropServices.Marshal.Copy(sig, 0, pSignature, (int)iSigSize);
						return 0; //CALLBACK_SUCCEEDED
					}
				}
				
			} catch {
				return -1;
			}
		}

		public byte[] PublicKeyBlob() {
			return k_.PublicKeyBlob(algorithm_);
		}
	}
}

public class CorruptKeyContainerException:Exception {
	public CorruptKeyContainerException(CryptographicException original) : 
		base(
			$"Cryptographic container is corrupt ({original.Message}). Consider resetting containers by emptying %APPDATA%\\Microsoft\\Crypto.", 
			original
		) { }
}
