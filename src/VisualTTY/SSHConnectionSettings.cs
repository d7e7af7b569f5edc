/*
 * Settings for one SSH connection, stored as XML with XmlSerializer. All public properties and
 * fields are written except the three marked XmlIgnore. Save writes to FileName and then touches
 * the store's marker file, so ConnectionStore instances reload on their next check. The static
 * helpers compare host names with any port suffix stripped.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ManagedLibSSH2;

namespace VisualTTY
{
	public class SSHConnectionSettings
	{
		public string HostName { get; set; }

		public string UserName { get; set; }

		public AuthType AuthenticationType { get; set; }

		public string ExplicitKeyFile { get; set; }

		public string ProxyAuth { get; set; }

		public string ProxyServer { get; set; }

		public int ProxyPort { get; set; }

		public bool EnableCompression { get; set; }

		public bool EmulateSCPWithCat;

		public byte[] EncryptedSavedPassword;

		public bool AutoConfirmSudo;

		public int IconIndex;

		public string Icon;

		public bool EnableOnTheFlyTAR { get; set; } = true;

		public string ConnectionAlias { get; set; }

		public bool SuppressKeyMismatchWarning { get; set; }

		public int KeepaliveInterval { get; set; }

		public bool SuppressAutoProbing { get; set; }

		public PublicKeyType KeyType;

		[XmlIgnore]
		public string FileName;

		[XmlIgnore]
		public bool BypassHostKeyCheck;

		public bool IsShared;

		public long LastConnectionTime;

		/// <summary>
		/// Compares twelve members with case-sensitive equality. Password, icons, KeyType,
		/// EmulateSCPWithCat, AutoConfirmSudo, SuppressAutoProbing, IsShared and LastConnectionTime
		/// are ignored.
		/// </summary>
		public bool IsEquivalentToExceptPassword(SSHConnectionSettings settings)
		{
			if (settings.HostName != HostName)
			{
				return false;
			}
			if (settings.UserName != UserName)
			{
				return false;
			}
			if (settings.AuthenticationType != AuthenticationType)
			{
				return false;
			}
			if (settings.ExplicitKeyFile != ExplicitKeyFile)
			{
				return false;
			}
			if (settings.ProxyAuth != ProxyAuth)
			{
				return false;
			}
			if (settings.ProxyServer != ProxyServer)
			{
				return false;
			}
			if (settings.ProxyPort != ProxyPort)
			{
				return false;
			}
			if (settings.EnableCompression != EnableCompression)
			{
				return false;
			}
			if (settings.EnableOnTheFlyTAR != EnableOnTheFlyTAR)
			{
				return false;
			}
			if (settings.ConnectionAlias != ConnectionAlias)
			{
				return false;
			}
			if (settings.SuppressKeyMismatchWarning != SuppressKeyMismatchWarning)
			{
				return false;
			}
			if (settings.KeepaliveInterval != KeepaliveInterval)
			{
				return false;
			}
			return true;
		}

		public override string ToString()
		{
			return UserName + "@" + HostName;
		}

		public void Save()
		{
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(SSHConnectionSettings));
			// File.Create truncates an existing file, so the XML always replaces the previous
			// content.
			using (FileStream stream = File.Create(FileName))
			{
				xmlSerializer.Serialize(stream, this);
			}
			// A failure to write the marker is ignored once the settings file has been written.
			try
			{
				ConnectionStore.WriteTimestamp(Path.GetDirectoryName(FileName));
			}
			catch
			{
			}
		}

		public static string StripPortNumber(string hostWithPort)
		{
			if (hostWithPort == null)
			{
				return null;
			}
			// Cuts at the first colon: "box:22" gives "box".
			int num = hostWithPort.IndexOf(':');
			if (num == -1)
			{
				return hostWithPort;
			}
			return hostWithPort.Substring(0, num);
		}

		public static bool HostNamesEqual(string hostWithPort1, string hostWithPort2)
		{
			// The comparison ignores case, and two nulls compare equal.
			return StringComparer.InvariantCultureIgnoreCase.Compare(StripPortNumber(hostWithPort1), StripPortNumber(hostWithPort2)) == 0;
		}

		[XmlIgnore]
		public string DisplayName
		{
			get
			{
				if (!string.IsNullOrEmpty(ConnectionAlias))
				{
					return ConnectionAlias;
				}
				return UserName + "@" + HostName;
			}
		}

		public void UpdateLastConnectionTime()
		{
			// Stored as a Windows file time; the file is rewritten only when FileName is set, and
			// save errors leave just the in-memory value updated.
			LastConnectionTime = DateTime.Now.ToFileTime();
			try
			{
				if (!string.IsNullOrEmpty(FileName))
				{
					Save();
				}
			}
			catch
			{
			}
		}

		public SSHConnectionSettings CloneSlow()
		{
			// Copy made by running this object through FileSerializer and back.
			return FileSerializer.Deserialize<SSHConnectionSettings>(FileSerializer.Serialize(this, new Type[0]), new Type[0]);
		}
	}
}
