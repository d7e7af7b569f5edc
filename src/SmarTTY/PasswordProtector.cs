/*
 * Encrypts and decrypts saved passwords with Windows DPAPI for the current user, passing the
 * password and entropy as UTF-8. Decryption works only for the same Windows user and the same
 * entropy string.
 */
using System.Security.Cryptography;
using System.Text;

//Saved passwords are encrypted for the current user (DPAPI)
public static class PasswordProtector
{
	public static byte[] EncryptPassword(string password, string entropy)
	{
		return ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser);
	}

	public static string DecryptPassword(byte[] encrypted, string entropy)
	{
		return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser));
	}
}
