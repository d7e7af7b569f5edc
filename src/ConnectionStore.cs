/*
 * Keeps in-memory lists of SSH and raw connection settings, loaded from *.sshconnection and
 * *.rawconnection XML files in one directory. A marker file in that directory records the last
 * change. The public getters and lookups call checkAndReloadIfNeeded, which reloads every file
 * when the marker is missing or was written after the last load. Saves and deletes update the
 * in-memory list first, then write or remove the file. SSH saves refresh the marker through
 * SSHConnectionSettings.Save, and DeleteSsh refreshes it directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using VisualTTY;

public class ConnectionStore
{
	/// <summary>
	/// Time of the last full load, compared against the marker's write time to decide whether to
	/// reload.
	/// </summary>
	private DateTime TimeCreated;

	private string BaseDir;

	private const string NotificationFileName = "_update_timestamp.txt";

	private readonly List<SSHConnectionSettings> sshList = new List<SSHConnectionSettings>();

	private readonly List<VisualTTY.DeviceTerminal.RawConnectionSettings> rawList = new List<VisualTTY.DeviceTerminal.RawConnectionSettings>();

	public ConnectionStore(string forceBasePath = null)
	{
		if (forceBasePath == null)
		{
			BaseDir = Path.Combine(GlobalSettings.DataDirectory, "SavedConnections");
		}
		else
		{
			BaseDir = forceBasePath;
		}
		initialLoad();
	}

	private void initialLoad()
	{
		try
		{
			// Clearing first makes a reload replace the entries rather than append duplicates.
			sshList.Clear();
			rawList.Clear();
			Directory.CreateDirectory(BaseDir);
			XmlSerializer sshSerializer = new XmlSerializer(typeof(SSHConnectionSettings));
			XmlSerializer rawSerializer = new XmlSerializer(typeof(VisualTTY.DeviceTerminal.RawConnectionSettings));
			string[] sshFiles = Directory.GetFiles(BaseDir, "*.sshconnection");
			foreach (string file in sshFiles)
			{
				// Each file has its own try block, so an unreadable or malformed file is skipped
				// without stopping the rest of the load.
				try
				{
					using FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					SSHConnectionSettings settings = (SSHConnectionSettings)sshSerializer.Deserialize(fileStream);
					// FileName is not serialized, so it is set from the path that was actually
					// read.
					settings.FileName = file;
					sshList.Add(settings);
				}
				catch
				{
				}
			}
			string[] rawFiles = Directory.GetFiles(BaseDir, "*.rawconnection");
			foreach (string file in rawFiles)
			{
				try
				{
					using FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					VisualTTY.DeviceTerminal.RawConnectionSettings rawConnectionSettings = (VisualTTY.DeviceTerminal.RawConnectionSettings)rawSerializer.Deserialize(fileStream);
					rawConnectionSettings.FileName = file;
					rawList.Add(rawConnectionSettings);
				}
				catch
				{
				}
			}
			// Reached only when the whole load finished; if creating or listing the directory
			// throws, TimeCreated keeps its previous value.
			TimeCreated = DateTime.Now;
		}
		catch
		{
		}
	}

	private void checkAndReloadIfNeeded()
	{
		string path = Path.Combine(BaseDir, NotificationFileName);
		if (File.Exists(path))
		{
			// Reload only when the marker was written after the last load, for example after
			// another store saved a file.
			if (File.GetLastWriteTime(path) > TimeCreated)
			{
				initialLoad();
			}
		}
		else
		{
			// With no marker, load and then create it, so later checks have a write time to
			// compare against.
			initialLoad();
			WriteTimestamp(BaseDir);
		}
	}

	internal static void WriteTimestamp(string directory)
	{
		File.WriteAllText(Path.Combine(directory, NotificationFileName), "The timestamp of this file indicates the last time some of the settings files here were changed");
	}

	public static string SanitizeFileName(string name)
	{
		if (name == null)
		{
			return "";
		}
		char[] array = name.ToCharArray();
		// Each listed character becomes an underscore: "my host:22" gives "my_host_22".
		string invalidChars = "\\/<>:| ;&=";
		for (int i = 0; i < array.Length; i++)
		{
			if (invalidChars.IndexOf(array[i]) != -1)
			{
				array[i] = '_';
			}
		}
		return new string(array);
	}

	public void SaveSettings(SSHConnectionSettings connectionSettings, Action<string> sshLogger = null)
	{
		if (sshLogger != null)
		{
			sshLogger("Saving connection settings...");
		}
		connectionSettings.FileName = Path.Combine(BaseDir, string.Format("{0}@{1}.sshconnection", SanitizeFileName(connectionSettings.UserName), SanitizeFileName(connectionSettings.HostName)));
		if (sshLogger != null)
		{
			sshLogger("Settings file name:" + connectionSettings.FileName);
		}
		for (int i = 0; i < sshList.Count; i++)
		{
			// Any entry with the same path, compared case-insensitively, is dropped; the i-- keeps
			// the index on the element that moved into the freed slot.
			if (StringComparer.InvariantCultureIgnoreCase.Compare(sshList[i].FileName, connectionSettings.FileName) == 0)
			{
				if (sshLogger != null)
				{
					sshLogger($"Found the same settings at position {i}. Removing...");
				}
				sshList.RemoveAt(i--);
			}
		}
		sshList.Add(connectionSettings);
		if (sshLogger != null)
		{
			sshLogger("Saving connection index to " + connectionSettings.FileName + "...");
		}
		connectionSettings.Save();
	}

	public IEnumerable<SSHConnectionSettings> SshConnections
	{
		get
		{
			checkAndReloadIfNeeded();
			// Returns the live list, not a copy; a reload clears and refills this same list
			// object.
			return sshList;
		}
	}

	public IEnumerable<VisualTTY.DeviceTerminal.RawConnectionSettings> RawConnections
	{
		get
		{
			checkAndReloadIfNeeded();
			return rawList;
		}
	}

	public void DeleteSsh(SSHConnectionSettings connectionSettings)
	{
		sshList.Remove(connectionSettings);
		if (connectionSettings.FileName == null)
		{
			return;
		}
		try
		{
			File.Delete(connectionSettings.FileName);
			WriteTimestamp(BaseDir);
		}
		catch
		{
		}
	}

	public SSHConnectionSettings FindConnection(string host, string user)
	{
		try
		{
			checkAndReloadIfNeeded();
			foreach (SSHConnectionSettings item in sshList)
			{
				// Host and user must match exactly apart from case; the port suffix is not
				// stripped here, unlike FindByHost.
				if (StringComparer.InvariantCultureIgnoreCase.Compare(item.HostName, host) == 0 && StringComparer.InvariantCultureIgnoreCase.Compare(item.UserName, user) == 0)
				{
					return item;
				}
			}
			return null;
		}
		catch
		{
			return null;
		}
	}

	public List<SSHConnectionSettings> FindByHost(string hostWithPort)
	{
		checkAndReloadIfNeeded();
		List<SSHConnectionSettings> list = new List<SSHConnectionSettings>();
		if (hostWithPort == null)
		{
			return list;
		}
		foreach (SSHConnectionSettings item in sshList)
		{
			// HostNamesEqual strips any ":port", so "box:2222" matches a stored "box".
			if (SSHConnectionSettings.HostNamesEqual(item.HostName, hostWithPort))
			{
				list.Add(item);
			}
		}
		return list;
	}

	public void SaveRaw(VisualTTY.DeviceTerminal.RawConnectionSettings connectionSettings)
	{
		for (int i = 0; i < rawList.Count; i++)
		{
			// Raw entries are keyed by Settings.Connection.FileNameBase; entries whose Settings is
			// null are never replaced.
			if (rawList[i].Settings != null && rawList[i].Settings.Connection.FileNameBase == connectionSettings.Settings.Connection.FileNameBase)
			{
				rawList.RemoveAt(i--);
			}
		}
		rawList.Add(connectionSettings);
		connectionSettings.FileName = Path.Combine(BaseDir, $"{connectionSettings.Settings.Connection.FileNameBase}.rawconnection");
		connectionSettings.Save();
	}

	public void DeleteRaw(VisualTTY.DeviceTerminal.RawConnectionSettings connectionSettings)
	{
		rawList.Remove(connectionSettings);
		if (connectionSettings.FileName == null)
		{
			return;
		}
		try
		{
			File.Delete(connectionSettings.FileName);
		}
		catch
		{
		}
	}
}
