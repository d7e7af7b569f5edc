/*
 * Opens or creates a key in the container named keyPrefix plus "rsa" or "dsa". RSA keys are always
 * 2048 bits, and any other type throws.
 */
using System;
using ManagedLibSSH2;

public class SshKeyFactory {
	public readonly string keyPrefix;

	public SshKeyFactory(string keyPrefix) {
		this.keyPrefix = keyPrefix;
	}

	public ISshKey CreateKey(PublicKeyType type, bool create = true) {
		switch (type) {
			case PublicKeyType.RSA:
				return new RsaSshKey(keyPrefix + "rsa", 2048, create);
			case PublicKeyType.DSA:
				return new DsaSshKey(keyPrefix + "dsa", create);
			default:
				throw new ArgumentException("Invalid SSH key type: " + type.ToString());
		}
	}
}
